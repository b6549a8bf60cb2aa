/*
 * Reads and updates the nodes of one application's database, using Dapper with hand-written SQL
 * for queries and patches and the Entity Framework context for single-field saves. Most list
 * methods fill in a NodeQueryModel and pass it to ListAllAsync. ListAllAsync uses
 * BuildQueryExpression to select one page of ids, then loads the full entities through the base
 * class's ListByIdsAsync. UpdatePatchInfoAsync writes only the fields a patch carries, then queues
 * Hangfire jobs that push ACL, role-code and complete-path changes to descendants through stored
 * procedures. Writes here invalidate the affected cache entries afterwards; UpdatePatchInfoAsync
 * does so only when refreshCache is set.
 */
using Dapper;
using EFCore.BulkExtensions;
using Hangfire;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Common;
using GALREVAN.FileManagementService.DB;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Entities.Enums;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Extensions;
using GALREVAN.Framework.DB;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.Framework.DB.SeedWork;
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Entities.Enums;
using GALREVAN.Framework.Hangfire;
using System.Data;
using System.Text.Json;

namespace GALREVAN.ZalroLio.Business
{
    /// <summary>
    /// Repository whose queries run as direct SQL on the connection from
    /// GetConnection(applicationId), while the cache, metadata and ACL helpers it calls come from
    /// NodeBaseRepository.
    /// </summary>
    public class MisarenDirectQueryNodeRepository : NodeBaseRepository, INodeRepository, IRepository<NodeEntity>, IFolderRepository
    {
        /// <summary>
        /// Every collaborator is passed straight to NodeBaseRepository, and this class keeps no
        /// fields of its own, so each query depends on the base class's connection resolution, data
        /// context and cache service.
        /// </summary>
        public MisarenDirectQueryNodeRepository(FileMngDataContext dbContext, IDbConnectionStringResolver dbConnectionStringResolver, ICacheService cacheService, INodeCacheKeyBuilder nodeCacheKeyBuilder, GALREVAN.FileManagementService.Business.ModelFactories.Metadata.IMetadataFactory metadataFactory, IACLItemRepository aclItemRepository, IMetadataRepository metadataRepository) : base(dbContext, dbConnectionStringResolver, cacheService, nodeCacheKeyBuilder, metadataFactory, aclItemRepository, metadataRepository)
        {
        }

        /// <summary>
        /// Returns one row per requested id that exists for the application, each with IsExist set
        /// to 1. An id with no matching row is absent from the result rather than returned with
        /// IsExist false, so callers find the missing ids by comparing the result against their
        /// input.
        /// </summary>
        public async Task<IEnumerable<NodeIdsExistResponseModel>> IsNodeIdsExistAsync(Guid applicationId, IEnumerable<Guid> nodeIds)
        {
            var parameters = new Dictionary<string, object>();
            // Dapper expands an enumerable parameter used after IN into a parenthesised list of
            // individual parameters, which is why the SQL writes IN @NodeIds without brackets.
            parameters.TryAdd("@NodeIds", nodeIds);
            parameters.TryAdd("@ApplicationId", applicationId);

            // Column names come from nameof, so renaming a NodeEntity property changes the SQL
            // with it; the table name comes from the base class's NodeEntityTableName.
            var sqlQuery = $@"
SELECT 
    [{nameof(NodeEntity.ApplicationId)}],
    [{nameof(NodeEntity.Id)}],
    [{nameof(NodeEntity.Code)}],
    [{nameof(NodeEntity.Name)}],
    [{nameof(NodeEntity.CreatedOnDate)}],
    [{nameof(NodeEntity.LastModifiedOnDate)}],
    1 AS [{nameof(NodeIdsExistResponseModel.IsExist)}]
FROM {NodeEntityTableName}
WHERE 
    [{nameof(NodeEntity.ApplicationId)}] = @ApplicationId AND
    [{nameof(NodeEntity.Id)}] IN  @NodeIds
";

            // The connection is chosen per application id, and the using block disposes it once
            // the buffered query has returned its rows.
            using (var conn = GetConnection(applicationId))
            {
                return await conn.QueryAsync<NodeIdsExistResponseModel>(sqlQuery, parameters);
            }
        }

        /// <summary>
        /// Lists direct children: it fixes the query to one level (GetRecursive false) with files
        /// included, then runs the normal paged ListAllAsync, so the result is only the page
        /// described by queryModel's CurrentPage and PageSize. The caller's queryModel is modified
        /// in place.
        /// </summary>
        public async virtual Task<IEnumerable<NodeEntity>> ListByParentAsync(Guid applicationId, Guid? parentId,
            NodeTypeEnum? nodeTypeObj, NodeQueryModel queryModel)
        {
            queryModel.NodeTypeObj = nodeTypeObj;
            // A null parent becomes Guid.Empty, not null. BuildQueryExpression then skips its
            // [ParentId]=@ParentId branch and, because GetRecursive is false, takes the top-level
            // branch, which adds [ParentId] IS NULL when neither OwnerId nor RootUserId is set.
            queryModel.ParentId = !parentId.HasValue ? Guid.Empty : parentId.Value;
            queryModel.IncludeFile = true;
            queryModel.GetRecursive = false;
            return await ListAllAsync(applicationId, queryModel);
        }

        /// <param name="applicationId"></param>
        /// <param name="parentId">当parentId为null时，会查询顶级节点</param>
        /// <param name="nodeTypeObj">当nodeTypeObj为null时，会忽略该条件查询</param>
        public async Task<IEnumerable<NodeEntity>> ListByParentAsync(Guid applicationId, Guid? parentId,
            NodeTypeEnum? nodeTypeObj)
        {
            // Returns at most the first 100 children: PageSize is 100 and CurrentPage is left
            // unset, so ListIdObjectsAsync defaults it to page 1.
            return await ListByParentAsync(applicationId, parentId, nodeTypeObj, new NodeQueryModel()
            {
                PageSize = 100
            });
        }

        /// <summary>
        /// Replaces any RelatedObjectIds already on queryModel with this single id, so the query
        /// matches nodes where the id appears in the related-object columns that
        /// BuildQueryExpression checks.
        /// </summary>
        public async virtual Task<IEnumerable<NodeEntity>> ListFoldersByRelatedObjectId(Guid applicationId,
            Guid relatedObjectId, NodeQueryModel queryModel)
        {
            queryModel.RelatedObjectIds = new List<Guid>() { relatedObjectId };

            return await ListAllAsync(applicationId, queryModel);
        }

        /// <param name="applicationId"></param>
        /// <param name="relatedObjectId">表示option label对应的ID</param>
        public async virtual Task<IEnumerable<NodeEntity>> ListFoldersByRelatedObjectId(Guid applicationId,
            Guid relatedObjectId)
        {
            // Returns page 1 with at most 100 rows; RelatedObjectIds produces the same
            // multi-column contains clause as in the overload above.
            var queryModel = new NodeQueryModel()
            {
                PageSize = 100,
                RelatedObjectIds = new List<Guid>() { relatedObjectId }
            };

            return await ListAllAsync(applicationId, queryModel);
        }

        /// <summary>
        /// A null or empty role list returns an empty list without touching the database, so an
        /// empty RelatedRoles filter never reaches the query builder.
        /// </summary>
        public async virtual Task<IEnumerable<NodeEntity>> ListNodesByRelatedRolesAsync(Guid applicationId,
            IEnumerable<string> roleCodes, NodeQueryModel query)
        {
            if (roleCodes == null || !roleCodes.Any())
            {
                return new List<NodeEntity>();
            }

            // Both values are written onto the caller's query object, so the object keeps these
            // filters if it is reused afterwards.
            query.RelatedRoles = roleCodes;
            query.ApplicationId = applicationId;
            return await ListAllAsync(applicationId, query);
        }

        /// <summary>
        /// 返回当前分配给指定角色的所有文件夹(包含文件夹下面的子文件夹)
        /// </summary>
        /// <param name="applicationId">应用程序id</param>
        /// <param name="roleCodes">角色list/输入为空则返回empty的list</param>
        public async virtual Task<IEnumerable<NodeEntity>> ListNodesByRelatedRolesAsync(
            Guid applicationId, IEnumerable<string> roleCodes)
        {
            if (roleCodes == null || !roleCodes.Any())
            {
                return new List<NodeEntity>();
            }
            // This variant returns at most 20 nodes (page 1 of size 20), not every assigned
            // folder; callers that need more pass their own NodeQueryModel to the other overload.
            var query = new NodeQueryModel()
            {
                PageSize = 20,
                ApplicationId = applicationId,
                RelatedRoles = roleCodes
            };
            return await ListAllAsync(applicationId, query);
        }

        /// <summary>
        /// 返回指定用户的所有root节点下面包含的文件夹(包含文件夹下面的子文件夹)
        /// </summary>
        /// <param name="applicationId">应用程序id</param>
        /// <param name="ownerId">账户id</param>
        /// <param name="query">查询条件</param>
        public async virtual Task<IEnumerable<NodeEntity>> ListFoldersByOwnerAsync(
            Guid applicationId, Guid ownerId,NodeQueryModel query)
        {
            // In this class's BuildQueryExpression, OwnerId is read only in the top-level branch
            // (ParentId set to Guid.Empty, GetRecursive false). There it widens the parent test to
            // NULL or the owner's generated root node id.
            query.OwnerId = ownerId;
            return await ListAllAsync(applicationId, query);
        }

        /// <summary>
        /// 返回指定用户的所有root节点下面包含的文件夹(包含文件夹下面的子文件夹)
        /// </summary>
        /// <param name="applicationId">应用程序id</param>
        /// <param name="ownerId">账户id</param>
        public async virtual Task<IEnumerable<NodeEntity>> ListFoldersByOwnerAsync(
            Guid applicationId, Guid ownerId)
        {
            // ParentId stays null here, so this class's OwnerId root-node clause is not reached;
            // with PageSize 20 the call returns one page of at most 20 nodes.
            var query = new NodeQueryModel()
            {
                ApplicationId = applicationId,
                OwnerId = ownerId,
                PageSize = 20
            };
            return await ListAllAsync(applicationId, query);
        }

        /// <summary>
        /// Fetches only the Id and ApplicationId columns for one page of matching nodes. This is
        /// the first step of ListAllAsync, which then loads the full entities for these ids.
        /// </summary>
        public async virtual Task<IEnumerable<BaseIdEntity>> ListIdObjectsAsync(Guid applicationId,
            NodeQueryModel query)
        {
            // Missing paging values default to page 1 with 20 rows and are written back onto the
            // query object, so later reads of the same NodeQueryModel see the defaults.
            query.PageSize ??= 20;
            query.CurrentPage ??= 1;
            var parameters = new Dictionary<string, object>();
            // BuildQueryExpression returns the WHERE text and also fills parameters with every
            // @name that text uses, so the two must be passed together to the same command.
            var sqlCondition = await BuildQueryExpression(applicationId, query, parameters);
            var sortExpression = BuildSortExpression(query);
            var selectList = $"n.{nameof(NodeEntity.Id)}, n.{nameof(NodeEntity.ApplicationId)}";
            // The n alias matches the n.-prefixed select list; the condition text itself uses
            // unqualified column names.
            var tableName = $"{NodeEntityTableName} n";

            using (var conn = GetConnection(applicationId))
            {
                // The framework helper takes the table, columns, condition, parameters, page, size
                // and sort expression. It returns a plain list of ids, whereas GetPagedAsync in
                // GetAllAsync also yields a total count.
                return await conn.GetListAsync<BaseIdEntity>(tableName, selectList
                    , sqlCondition, parameters,
                    query.CurrentPage.Value, query.PageSize.Value,
                    sortExpression);
            }
        }

        /// <summary>
        /// Shorthand that reads through the cache by passing ignoreCache as false.
        /// </summary>
        public virtual Task<IEnumerable<NodeEntity>> ListAllAsync(Guid applicationId, NodeQueryModel query)
        {
            return ListAllAsync(applicationId, query, false);
        }
        /// <summary>
        /// Loads in two steps. ListIdObjectsAsync picks the page of ids in SQL, and ListByIdsAsync
        /// turns them into entities, honouring ignoreCache. The same sort expression is then
        /// applied in memory with ApplySorting, so the entities follow the query's order rather
        /// than the order ListByIdsAsync produced.
        /// </summary>
        public virtual async Task<IEnumerable<NodeEntity>> ListAllAsync(Guid applicationId,
            NodeQueryModel query, bool ignoreCache)
        {
            var orderSql = BuildSortExpression(query);
            return (await ListByIdsAsync(applicationId,
                (await ListIdObjectsAsync(applicationId, query)).Select(x => x.Id), ignoreCache))
                .AsQueryable()
                .ApplySorting(orderSql);
        }

        /// <summary>
        /// Uses the same two-step load as ListAllAsync, but GetPagedAsync also reports
        /// TotalRecords, which goes into the Pagination so callers can work out page counts.
        /// CurrentPage and PageSize are taken from the paged result, not from the query.
        /// </summary>
        public async virtual Task<Pagination<NodeEntity>> GetAllAsync(Guid applicationId, NodeQueryModel query)
        {
            query.PageSize ??= 20;
            query.CurrentPage ??= 1;
            
            var parameters = new Dictionary<string, object>();
            var sqlCondition = await BuildQueryExpression(applicationId, query, parameters);
            var sortExpression = BuildSortExpression(query);

            var selectList = $"n.{nameof(NodeEntity.Id)}, n.{nameof(NodeEntity.ApplicationId)}";
            var tableName = $"{NodeEntityTableName} n";

            using (var conn = GetConnection(applicationId))
            {
                var paged = await conn.GetPagedAsync<BaseIdEntity>(tableName, selectList
                          , sqlCondition, parameters,
                          query.CurrentPage.Value, query.PageSize.Value,
                          sortExpression);

                // The paged content holds only ids; full entities come from ListByIdsAsync and are
                // re-sorted in memory. Example: TotalRecords 45 with PageSize 20 and CurrentPage 3
                // gives 5 entities here and a total of 45.
                return new Pagination<NodeEntity>(
                    (await ListByIdsAsync(applicationId, paged.Content.Select(x => x.Id)))
                        .AsQueryable()
                        .ApplySorting(sortExpression),
                    paged.TotalRecords,
                    paged.CurrentPage,
                    paged.PageSize);
            }
        }

        /// <summary>
        /// Counts every matching row without paging, using the same condition builder as the list
        /// methods, so a count and a list over the same query share one WHERE clause.
        /// </summary>
        public async virtual Task<int> GetCountAsync(Guid applicationId, NodeQueryModel query)
        {
            var parameters = new Dictionary<string, object>();
            var table = $"{NodeEntityTableName} n";
            var sqlCondition = await BuildQueryExpression(applicationId, query, parameters);
            
            using (var conn = GetConnection(applicationId))
            {
                return await conn.GetCountAsync(table, sqlCondition, parameters);
            }
        }

        public async virtual Task<bool> ContainsChild(Guid applicationId, Guid parentNodeId)
        {
            NodeQueryModel query = new NodeQueryModel() { ApplicationId = applicationId, ParentId = parentNodeId };
            return await GetCountAsync(applicationId, query) > 0;
        }

        /// <summary>
        /// Performs the same check narrowed to one Type. Types is left null, so the single-Type
        /// clause in BuildQueryExpression applies.
        /// </summary>
        public async virtual Task<bool> ContainsChild(Guid applicationId, string type, Guid parentNodeId)
        {
            NodeQueryModel query = new NodeQueryModel() {
                ApplicationId = applicationId,
                ParentId = parentNodeId,
                Type = type
            };
            return await GetCountAsync(applicationId, query) > 0;
        }

        public async virtual Task<IEnumerable<NodeEntity>> GetAncestors(Guid applicationId, Guid? childNodeId)
        {
            return await GetAncestors(applicationId, childNodeId, true);
        }
        /// <summary>
        /// Returns null, not an empty list, when the id is null or the node is not found; otherwise
        /// the result always starts with the node itself.
        /// </summary>
        public async virtual Task<IEnumerable<NodeEntity>> GetAncestors(Guid applicationId, Guid? childNodeId, bool isLoop)
        {
            if (!childNodeId.HasValue)
                return null;

             // The start node is found with false as FindAsync's third argument; the upward walk
             // that follows uses the type-taking FindAsync with an empty type.
             var node = (await FindAsync(applicationId, childNodeId.Value, false));
            
            if (node == null)
                return null;

            return await GetAncestors(applicationId, string.Empty, node, isLoop);
        }

        public virtual Task<IEnumerable<NodeEntity>> GetAncestors(Guid applicationId, NodeEntity node, bool isLoop)
        {
            return GetAncestors(applicationId, string.Empty, node, isLoop);
        }

        /// <summary>
        /// Walks ParentId links upward, collecting the node, then its parent, grandparent and so on
        /// in that order; for C under B under A the result is [C, B, A]. The walk stops when a
        /// parent is not found, when it reaches a 'userfolder-map' node (which is left out of the
        /// list), or when a parent id repeats, as in a loop A→B→A, which ends with [A, B].
        /// </summary>
        public async virtual Task<IEnumerable<NodeEntity>> GetAncestors(Guid applicationId, string type, NodeEntity node, bool isLoop)
        {
            var ancestors = new List<NodeEntity>() { node };

            while (node != null && node.ParentId.HasValue)
            {
                var parentNode = await FindAsync(applicationId, type, node.ParentId.Value);

                // The node is advanced before the null test, so a missing parent ends the while
                // loop at its next check.
                node = parentNode;
                if (parentNode != null)
                {
                    if (parentNode.Type == "userfolder-map")
                    {
                        //parent of usr folder is NOT have Acl option
                        break;
                    }

                    // Stops at a repeated id; without this check a ParentId loop would keep the
                    // while running forever.
                    if (ancestors.FirstOrDefault(x => x.Id == parentNode.Id) != null)
                        break;

                    ancestors.Add(parentNode);
                }
            }

            return ancestors;
        }

        /// <summary>
        /// Entry point that takes a type: the starting node and every parent are looked up with
        /// that type. A null id or a missing node gives null.
        /// </summary>
        public async virtual Task<IEnumerable<NodeEntity>> GetAncestors(Guid applicationId, string type, Guid? childNodeId)
        {
            if (!childNodeId.HasValue)
                return null;

            var node = (await FindAsync(applicationId, type, childNodeId.Value));
            if (node == null)
                return null;

            return await GetAncestors(applicationId, type, node, true);
        }
        /// <summary>
        /// Descendant ids come from the Node_GetDescendentIds stored procedure, and the entities
        /// are then loaded through ListByIdsAsync. A null id or an unknown parent returns null.
        /// </summary>
        public async virtual Task<IEnumerable<NodeEntity>> GetDescendants(Guid applicationId, Guid? parentNodeId)
        {
            if (!parentNodeId.HasValue)
                return null;

            var node = await FindAsync(applicationId, parentNodeId.Value);
            if (node == null)
                return null;

            return await ListByIdsAsync(applicationId, await GetDescendantIds(applicationId, node.Id));
        }
        /// <summary>
        /// Finds descendants of one Type by text matching on CompletePath, so any node of that type
        /// whose path string contains the parent's id is returned. The parent itself is looked up
        /// without the type, so only the descendants are filtered by type.
        /// </summary>
        public async virtual Task<IEnumerable<NodeEntity>> GetDescendants(Guid applicationId, string type, Guid? parentNodeId)
        {
            if (!parentNodeId.HasValue)
                return null;

            var node = await FindAsync(applicationId, parentNodeId.Value);
            if (node == null)
                return null;


            var parameters = new Dictionary<string, object>();
            parameters.TryAdd("@Id", node.Id);
            parameters.TryAdd("@ApplicationId", node.ApplicationId);
            parameters.TryAdd("@Type", type);

            // CONVERT to nvarchar(36) renders the GUID in its 36-character hyphenated form so it
            // can be searched for inside CompletePath. A null @Type matches no row, because a
            // comparison with NULL is never true in SQL.
            var sqlQuery = $@"
SELECT [Id],[ApplicationId]
FROM {NodeEntityTableName}
WHERE 
    [{nameof(NodeEntity.ApplicationId)}] = @ApplicationId AND
    [{nameof(NodeEntity.Type)}] = @Type AND
    [{nameof(NodeEntity.CompletePath)}] IS NOT NULL AND
    [{nameof(NodeEntity.CompletePath)}] Like '%' + CONVERT(nvarchar(36), @Id) + '%'
";

            using (var conn = GetConnection(applicationId))
            {
                // Only Id and ApplicationId are selected here; the full rows are then read through
                // ListByIdsAsync.
                var parentIds = await conn.QueryAsync<BaseIdEntity>(sqlQuery, parameters);
                return await ListByIdsAsync(applicationId, parentIds.Select(x => x.Id));
            }
        }

        /// <summary>
        /// Wraps a single node for the base SaveAsync, passing true and false for its two flags,
        /// and returns the first saved node, or null if the base returns none.
        /// </summary>
        public async virtual Task<NodeEntity> SaveAsync(Guid applicationId, NodeEntity node, Guid actorId)
        {
            return (await SaveAsync(applicationId, new[] { node }, true, false, actorId)).FirstOrDefault();
        }

        public async virtual Task<IEnumerable<NodeEntity>> SaveAsync(Guid applicationId, IEnumerable<NodeEntity> nodes, Guid? actorId)
        {
            return await SaveAsync(applicationId, nodes, true, false, actorId);
        }

        /// <summary>
        /// Works through the Entity Framework context rather than Dapper.
        /// ChangeDatabase(applicationId) is called before the context is queried, and the lookup
        /// itself filters only by Id, not by ApplicationId.
        /// </summary>
        public async virtual Task<NodeEntity> SaveKeywordsAsync(Guid applicationId, Guid nodeId, string keywords, Guid? actorId)
        {
            ChangeDatabase(applicationId);

            // An unknown nodeId leaves exist null, and null is returned. The same applies to the
            // other single-field Save methods.
            var exist = await _dbContext.NodeEntities
                .Where(x => x.Id == nodeId)
                .FirstOrDefaultAsync();

            if (exist == null)
                return null;

            exist.Keywords = keywords;
            // LastModifiedOnDate takes local time from DateTime.Now.
            exist.LastModifiedOnDate = DateTime.Now;
            exist.LastModifiedByUserId = actorId;

            // Update marks the whole entity as modified, so SaveChangesAsync writes every mapped
            // column of the row, not only Keywords.
            _dbContext.NodeEntities.Update(exist);
            await _dbContext.SaveChangesAsync();

            // The cache is invalidated only after the save succeeds; if SaveChangesAsync throws,
            // the cache is left as it was.
            await InvalidCache(applicationId, nodeId);

            return exist;
        }

        /// <summary>
        /// Runs the same load, change, save and invalidate sequence as SaveKeywordsAsync, for
        /// Description.
        /// </summary>
        public async virtual Task<NodeEntity> SaveDescriptionAsync(Guid applicationId, Guid nodeId, string description, Guid? actorId)
        {
            ChangeDatabase(applicationId);

            var exist = await _dbContext.NodeEntities
                .Where(x => x.Id == nodeId)
                .FirstOrDefaultAsync();

            if (exist == null)
                return null;

            exist.Description = description;
            exist.LastModifiedOnDate = DateTime.Now;
            exist.LastModifiedByUserId = actorId;

            _dbContext.NodeEntities.Update(exist);
            await _dbContext.SaveChangesAsync();

            await InvalidCache(applicationId, nodeId);

            return exist;
        }

        /// <summary>
        /// Runs the same load, change, save and invalidate sequence, for Content.
        /// </summary>
        public async virtual Task<NodeEntity> SaveContentAsync(Guid applicationId, Guid nodeId, string content, Guid? actorId)
        {
            ChangeDatabase(applicationId);

            var exist = await _dbContext.NodeEntities
                .Where(x => x.Id == nodeId)
                .FirstOrDefaultAsync();

            if (exist == null)
                return null;

            exist.Content = content;
            exist.LastModifiedOnDate = DateTime.Now;
            exist.LastModifiedByUserId = actorId;

            _dbContext.NodeEntities.Update(exist);
            await _dbContext.SaveChangesAsync();

            await InvalidCache(applicationId, nodeId);

            return exist;
        }

        /// <summary>
        /// Runs the same sequence again; the labels are assigned through LabelsObjs rather than as
        /// a raw JSON string.
        /// </summary>
        public async virtual Task<NodeEntity> SaveLabelsAsync(Guid applicationId, Guid nodeId, List<LabelsObj> labelsObjs, Guid? actorId)
        {
            ChangeDatabase(applicationId);

            var exist = await _dbContext.NodeEntities
                .Where(x => x.Id == nodeId)
                .FirstOrDefaultAsync();

            if (exist == null)
                return null;

            exist.LabelsObjs = labelsObjs;
            exist.LastModifiedOnDate = DateTime.Now;
            exist.LastModifiedByUserId = actorId;

            _dbContext.NodeEntities.Update(exist);
            await _dbContext.SaveChangesAsync();

            await InvalidCache(applicationId, nodeId);

            return exist;
        }

        /// <summary>
        /// Sets IsSearchable on many nodes with one set-based UPDATE from EFCore.BulkExtensions,
        /// built from the filtered query and the template entity, without loading the rows. It
        /// returns the number of affected rows.
        /// </summary>
        public async virtual Task<int> SaveIsSearchableAsync(Guid applicationId, List<Guid> nodeIds, bool isSearchable, Guid? actorId)
        {
            ChangeDatabase(applicationId);
            var query = _dbContext.NodeEntities.Where(x => nodeIds.Contains(x.Id));
            NodeEntity nodeEntity = new NodeEntity() { 
                IsSearchable = isSearchable,
                LastModifiedOnDate = DateTime.Now,
                LastModifiedByUserId = actorId,
            };
            var affected = await query.BatchUpdateAsync(nodeEntity);

            // The cache is invalidated for every requested id, including ids that matched no row;
            // an empty nodeIds list updates nothing and invalidates nothing.
            foreach (var nodeId in nodeIds)
            {
                await InvalidCache(applicationId, nodeId);
            }

            return affected;
        }

        /// <summary>
        /// Overwrites the patch's Id with nodeId, so the given id takes precedence over any Id the
        /// patch carried, then runs the full patch with every cascade and cache flag on.
        /// </summary>
        public async virtual Task<NodeEntity> UpdatePatchInfoAsync(Guid applicationId, Guid nodeId, NodeEntity node, Guid actorId)
        {
            node.Id = nodeId;
            return (await UpdatePatchInfoAsync(applicationId, new[] { node }, actorId)).FirstOrDefault();
        }


        /// <summary>
        /// Convenience overload that enables every cascade flag and the cache refresh.
        /// </summary>
        public async virtual Task<IEnumerable<NodeEntity>> UpdatePatchInfoAsync(Guid applicationId, IEnumerable<NodeEntity> nodes, Guid actorId)
        {
            return await UpdatePatchInfoAsync(applicationId, nodes, true, true, true, true, actorId);
        }

        /// <summary>
        /// Applies sparse patches. For each node it loads the stored row, builds an UPDATE whose
        /// SET list holds only the fields the patch carries plus Status and the modified stamps,
        /// executes it, and queues Hangfire jobs for descendants when the ACL, role codes or path
        /// fields changed. A patch for a node that does not exist is saved as new instead and is
        /// left out of the result, which holds only nodes whose UPDATE touched exactly one row.
        /// </summary>
        public async virtual Task<IEnumerable<NodeEntity>> UpdatePatchInfoAsync(Guid applicationId, IEnumerable<NodeEntity> nodes,
            bool loopUpdateChildrenAcl,
            bool loopUpdateCompletePath,
            bool loopUpdateChildrenRelatedRoleCodes,
            bool refreshCache,
            Guid actorId)
        {
            var nodesUpdated = new List<NodeEntity>();
            // The ACL diff lists are replaced, not appended to, for each node that carries an ACL.
            // A node without one keeps the previous node's lists, but its changeAcl flag is false,
            // so no job uses them.
            var aclItemsUpdated = new List<ACLItem>();
            var aclItemsDeleted = new List<ACLItem>();
            var changeAcl = false;
            var changeCompletePath = false;
            var changeRelatedRoleCodes = false;
            foreach (var node in nodes)
            {
                changeAcl = false;
                changeCompletePath = false;
                changeRelatedRoleCodes = false;
                // The first lookup uses the default FindAsync; the retry with true as the third
                // argument runs only when that lookup returns null.
                var exist = await FindAsync(applicationId, node.Id);

                if (exist == null)
                {
                    exist = await FindAsync(applicationId, node.Id, true);//cho buoc save
                }

                if (exist == null)
                {
                    //save kieu node cho nao cung save duoc.
                    await SaveAsync(applicationId, new[] { node }, loopUpdateCompletePath, refreshCache, actorId);
                    // The insert path passes this call's loopUpdateCompletePath and refreshCache
                    // flags on to SaveAsync; continue then skips the UPDATE, the job queueing and
                    // nodesUpdated for this node.
                    continue;
                }

                // The SET list grows as 'Column = @Column, ' fragments, and the final
                // LastModifiedByUserId fragment has no trailing comma, which keeps the list valid
                // however many optional fragments come before it. Example: a patch with only Name
                // yields SET [Name] = @Name, [Status] = @Status, [LastModifiedOnDate] =
                // @LastModifiedOnDate, [LastModifiedByUserId] = @LastModifiedByUserId, plus an ACL
                // fragment when the stored ACL is missing.
                var sqlUpdateQuery = $"";
                // TryAdd keeps the first value for a key, so each parameter is bound once even
                // where two branches could name the same column, as the ACL branches below do.
                var parameters = new Dictionary<string, object>();
                var updateQueryConditions = "";

                // Set when Name or Code actually changes, so that complete-path information is
                // recomputed once for both.
                var useCommonInfoUpdate = false;
                // Name is compared with the stored value: a null Name is ignored, but an empty
                // string differs from a stored name and is written. Code, by contrast, ignores
                // empty strings.
                if (node.Name != null && (!node.Name.Equals(exist.Name)))
                {
                    exist.Name = node.Name;
                    updateQueryConditions += $"[{nameof(NodeEntity.Name)}] = @{nameof(NodeEntity.Name)}, ";
                    parameters.TryAdd($"@{nameof(NodeEntity.Name)}", node.Name);
                    // A change of name also marks the descendants for
                    // UpdateChildrenCompletePathJob, which is queued after this node's UPDATE.
                    changeCompletePath = true;
                    useCommonInfoUpdate = true;
                }
                if (!string.IsNullOrEmpty(node.Code) && (!node.Code.Equals(exist.Code)))
                {
                    exist.Code = node.Code;
                    updateQueryConditions += $"[{nameof(NodeEntity.Code)}] = @{nameof(NodeEntity.Code)}, ";
                    parameters.TryAdd($"@{nameof(NodeEntity.Code)}", node.Code);
                    changeCompletePath = true;
                    useCommonInfoUpdate = true;
                }

                if (useCommonInfoUpdate)
                {
                    // FillCompletePathInfo, from the base class, recomputes the complete-path
                    // fields of exist in memory after the new Name or Code has been assigned.
                    await FillCompletePathInfo(applicationId, exist);
                }

                // The fields below follow one pattern: a null patch value, or a blank one for
                // strings checked with IsNullOrWhiteSpace, leaves the column alone, and anything
                // else overwrites exist and adds a SET fragment. Unlike Name and Code, these
                // fields are written even when they equal the stored value.
                if (!string.IsNullOrWhiteSpace(node.Type))
                {
                    exist.Type = node.Type;
                    updateQueryConditions += $"[{nameof(NodeEntity.Type)}] = @{nameof(NodeEntity.Type)}, ";
                    parameters.TryAdd($"@{nameof(NodeEntity.Type)}", node.Type);
                }

                if (!String.IsNullOrEmpty(node.CompleteCode))
                {
                    exist.CompleteCode = node.CompleteCode;
                    updateQueryConditions += $"[{nameof(NodeEntity.CompleteCode)}] = @{nameof(NodeEntity.CompleteCode)}, ";
                    // The parameter is read from exist after the assignment, so it holds the same
                    // value as the patch.
                    parameters.TryAdd($"@{nameof(NodeEntity.CompleteCode)}", exist.CompleteCode);
                }

                if (node.CompletePath != null)
                {
                    exist.CompletePath = node.CompletePath;
                    updateQueryConditions += $"[{nameof(NodeEntity.CompletePath)}] = @{nameof(NodeEntity.CompletePath)}, ";
                    parameters.TryAdd($"@{nameof(NodeEntity.CompletePath)}", exist.CompletePath);
                }

                if (node.CompleteName != null)
                {
                    exist.CompleteName = node.CompleteName;
                    updateQueryConditions += $"[{nameof(NodeEntity.CompleteName)}] = @{nameof(NodeEntity.CompleteName)}, ";
                    parameters.TryAdd($"@{nameof(NodeEntity.CompleteName)}", exist.CompleteName);
                }

                if (node.Description != null)
                {
                    exist.Description = node.Description;
                    updateQueryConditions += $"[{nameof(NodeEntity.Description)}] = @{nameof(NodeEntity.Description)}, ";
                    parameters.TryAdd($"@{nameof(NodeEntity.Description)}", node.Description);
                }

                if (node.MappedId != null)
                {
                    exist.MappedId = node.MappedId;
                    updateQueryConditions += $"[{nameof(NodeEntity.MappedId)}] = @{nameof(NodeEntity.MappedId)}, ";
                    parameters.TryAdd($"@{nameof(NodeEntity.MappedId)}", node.MappedId);
                }

                if (node.MappedPath != null)
                {
                    exist.MappedPath = node.MappedPath;
                    updateQueryConditions += $"[{nameof(NodeEntity.MappedPath)}] = @{nameof(NodeEntity.MappedPath)}, ";
                    parameters.TryAdd($"@{nameof(NodeEntity.MappedPath)}", node.MappedPath);
                }

                if (!string.IsNullOrWhiteSpace(node.MetaContentType))
                {
                    exist.MetaContentType = node.MetaContentType;
                    updateQueryConditions += $"[{nameof(NodeEntity.MetaContentType)}] = @{nameof(NodeEntity.MetaContentType)}, ";
                    parameters.TryAdd($"@{nameof(NodeEntity.MetaContentType)}", node.MetaContentType);
                }

                if (node.OwnerId.HasValue)
                {
                    exist.OwnerId = node.OwnerId;
                    updateQueryConditions += $"[{nameof(NodeEntity.OwnerId)}] = @{nameof(NodeEntity.OwnerId)}, ";
                    parameters.TryAdd($"@{nameof(NodeEntity.OwnerId)}", node.OwnerId.Value);
                }

                // ParentId is written only when it differs, and a move sets changeCompletePath so
                // the queued job rebuilds the descendants' paths. A patch cannot set ParentId back
                // to null, because null means 'leave alone'.
                if (node.ParentId != null && node.ParentId != exist.ParentId)
                {
                    exist.ParentId = node.ParentId;
                    updateQueryConditions += $"[{nameof(NodeEntity.ParentId)}] = @{nameof(NodeEntity.ParentId)}, ";
                    // The ids in this block are bound as their string forms rather than as Guid
                    // values.
                    parameters.TryAdd($"@{nameof(NodeEntity.ParentId)}", node.ParentId.ToString());
                    changeCompletePath = true;
                }

                if (node.RelatedBaseCategory != null)
                {
                    exist.RelatedBaseCategory = node.RelatedBaseCategory;
                    updateQueryConditions += $"[{nameof(NodeEntity.RelatedBaseCategory)}] = @{nameof(NodeEntity.RelatedBaseCategory)}, ";
                    parameters.TryAdd($"@{nameof(NodeEntity.RelatedBaseCategory)}", node.RelatedBaseCategory.ToString());
                }

                if (node.RelatedFondId != null)
                {
                    exist.RelatedFondId = node.RelatedFondId;
                    updateQueryConditions += $"[{nameof(NodeEntity.RelatedFondId)}] = @{nameof(NodeEntity.RelatedFondId)}, ";
                    parameters.TryAdd($"@{nameof(NodeEntity.RelatedFondId)}", node.RelatedFondId.ToString());
                }

                if (node.RelatedArchiveTypeId != null)
                {
                    exist.RelatedArchiveTypeId = node.RelatedArchiveTypeId;
                    updateQueryConditions += $"[{nameof(NodeEntity.RelatedArchiveTypeId)}] = @{nameof(NodeEntity.RelatedArchiveTypeId)} , ";
                    parameters.TryAdd($"@{nameof(NodeEntity.RelatedArchiveTypeId)} ", node.RelatedArchiveTypeId.ToString());
                }

                if (node.RelatedRecordCollectionId != null)
                {
                    exist.RelatedRecordCollectionId = node.RelatedRecordCollectionId;
                    updateQueryConditions += $"[{nameof(NodeEntity.RelatedRecordCollectionId)}] = @{nameof(NodeEntity.RelatedRecordCollectionId)}, ";
                    parameters.TryAdd($"@{nameof(NodeEntity.RelatedRecordCollectionId)}", node.RelatedRecordCollectionId.ToString());
                }

                if (node.RelatedRecordId != null)
                {
                    exist.RelatedRecordId = node.RelatedRecordId;
                    updateQueryConditions += $"[{nameof(NodeEntity.RelatedRecordId)}] = @{nameof(NodeEntity.RelatedRecordId)}, ";
                    parameters.TryAdd($"@{nameof(NodeEntity.RelatedRecordId)}", node.RelatedRecordId.ToString());
                }

                if (node.RelatedProjectId != null)
                {
                    exist.RelatedProjectId = node.RelatedProjectId;
                    updateQueryConditions += $"[{nameof(NodeEntity.RelatedProjectId)}] = @{nameof(NodeEntity.RelatedProjectId)}, ";
                    parameters.TryAdd($"@{nameof(NodeEntity.RelatedProjectId)}", node.RelatedProjectId.ToString());
                }

                if (node.RelatedTaskId != null)
                {
                    exist.RelatedTaskId = node.RelatedTaskId;
                    updateQueryConditions += $"[{nameof(NodeEntity.RelatedTaskId)}] = @{nameof(NodeEntity.RelatedTaskId)}, ";
                    parameters.TryAdd($"@{nameof(NodeEntity.RelatedTaskId)}", node.RelatedTaskId.ToString());
                }

                if (node.RelatedRespartnerId != null)
                {
                    exist.RelatedRespartnerId = node.RelatedRespartnerId;
                    updateQueryConditions += $"[{nameof(NodeEntity.RelatedRespartnerId)}] = @{nameof(NodeEntity.RelatedRespartnerId)} , ";
                    parameters.TryAdd($"@{nameof(NodeEntity.RelatedRespartnerId)} ", node.RelatedRespartnerId.ToString());
                }

                if (node.RelatedObject1 != null)
                {
                    exist.RelatedObject1 = node.RelatedObject1;
                    updateQueryConditions += $"[{nameof(NodeEntity.RelatedObject1)}] = @{nameof(NodeEntity.RelatedObject1)}, ";
                    parameters.TryAdd($"@{nameof(NodeEntity.RelatedObject1)}", node.RelatedObject1.ToString());
                }

                if (!string.IsNullOrWhiteSpace(node.RelatedObject1Type))
                {
                    exist.RelatedObject1Type = node.RelatedObject1Type;
                    updateQueryConditions += $"[{nameof(NodeEntity.RelatedObject1Type)}] = @{nameof(NodeEntity.RelatedObject1Type)}, ";
                    parameters.TryAdd($"@{nameof(NodeEntity.RelatedObject1Type)}", node.RelatedObject1Type);
                }

                if (node.RelatedObject2 != null)
                {
                    exist.RelatedObject2 = node.RelatedObject2;
                    updateQueryConditions += $"[{nameof(NodeEntity.RelatedObject2)}] = @{nameof(NodeEntity.RelatedObject2)}, ";
                    parameters.TryAdd($"@{nameof(NodeEntity.RelatedObject2)}", node.RelatedObject2.ToString());
                }

                if (!string.IsNullOrWhiteSpace(node.RelatedObject2Type))
                {
                    exist.RelatedObject2Type = node.RelatedObject2Type;
                    updateQueryConditions += $"[{nameof(NodeEntity.RelatedObject2Type)}] = @{nameof(NodeEntity.RelatedObject2Type)}, ";
                    parameters.TryAdd($"@{nameof(NodeEntity.RelatedObject2Type)}", node.RelatedObject2Type);
                }

                if (node.ObjectId != null)
                {
                    exist.ObjectId = node.ObjectId;
                    updateQueryConditions += $"[{nameof(NodeEntity.ObjectId)}] = @{nameof(NodeEntity.ObjectId)}, ";
                    parameters.TryAdd($"@{nameof(NodeEntity.ObjectId)}", node.ObjectId.ToString());
                }

                if (!string.IsNullOrWhiteSpace(node.ObjectType))
                {
                    exist.ObjectType = node.ObjectType;
                    updateQueryConditions += $"[{nameof(NodeEntity.ObjectType)}] = @{nameof(NodeEntity.ObjectType)}, ";
                    parameters.TryAdd($"@{nameof(NodeEntity.ObjectType)}", node.ObjectType);
                }

                // Presence is tested on LabelsJson, but exist receives LabelsObjs; the JSON text
                // is what goes to SQL.
                if (!String.IsNullOrWhiteSpace(node.LabelsJson))
                {
                    exist.LabelsObjs = node.LabelsObjs;
                    updateQueryConditions += $"[{nameof(NodeEntity.LabelsJson)}] = @{nameof(NodeEntity.LabelsJson)}, ";
                    parameters.TryAdd($"@{nameof(NodeEntity.LabelsJson)}", node.LabelsJson);
                }

                if (node.WorkflowStatus != null)
                {
                    exist.WorkflowStatus = node.WorkflowStatus;
                    updateQueryConditions += $"[{nameof(NodeEntity.WorkflowStatus)}] = @{nameof(NodeEntity.WorkflowStatus)}, ";
                    parameters.TryAdd($"@{nameof(NodeEntity.WorkflowStatus)}", node.WorkflowStatus);
                }

                if (node.WorkflowState != null)
                {
                    exist.WorkflowState = node.WorkflowState;
                    updateQueryConditions += $"[{nameof(NodeEntity.WorkflowState)}] = @{nameof(NodeEntity.WorkflowState)}, ";
                    parameters.TryAdd($"@{nameof(NodeEntity.WorkflowState)}", node.WorkflowState);
                }

                // The metadata fields are split the same way: the string or JSON property decides
                // whether the field is written and is what gets bound, while the object form is
                // copied onto exist.
                if (node.FileMetadata != null)
                {
                    exist.FileMetadataObject = node.FileMetadataObject;
                    updateQueryConditions += $"[{nameof(NodeEntity.FileMetadata)}] = @{nameof(NodeEntity.FileMetadata)}, ";
                    parameters.TryAdd($"@{nameof(NodeEntity.FileMetadata)}", node.FileMetadata);
                }

                if (node.MetadataContentJson != null)
                {
                    exist.MetadataContentObj = node.MetadataContentObj;
                    updateQueryConditions += $"[{nameof(NodeEntity.MetadataContentJson)}] = @{nameof(NodeEntity.MetadataContentJson)}, ";
                    parameters.TryAdd($"@{nameof(NodeEntity.MetadataContentJson)}", node.MetadataContentJson);
                    // SaveMetadataContentAsync runs immediately with the updated exist, before
                    // this node's own UPDATE executes, so a failure later in the loop does not
                    // undo it.
                    await SaveMetadataContentAsync(applicationId, new[] { exist });
                }

                if (node.MetadataJson != null)
                {
                    exist.MetadataObj = node.MetadataObj;
                    updateQueryConditions += $"[{nameof(NodeEntity.MetadataJson)}] = @{nameof(NodeEntity.MetadataJson)}, ";
                    parameters.TryAdd($"@{nameof(NodeEntity.MetadataJson)}", node.MetadataJson);
                    // MetadataJson gets the same early write through SaveMetadataAsync.
                    await SaveMetadataAsync(applicationId, new[] { exist });
                }

                // The ACL is patched only when the patch carries an ACL object with an item list,
                // and its column is written from node.ACL.
                if (node.ACLObject != null && node.ACLObject.ACLItems != null)
                {
                    updateQueryConditions += $"[{nameof(NodeEntity.ACL)}] = @{nameof(NodeEntity.ACL)}, ";
                    parameters.TryAdd($"@{nameof(NodeEntity.ACL)}", node.ACL);
                    // A missing stored ACL or item list is treated as an empty list.
                    aclItemsDeleted = ExceptAclItems(exist.ACLObject?.ACLItems ?? new List<ACLItem>(), node.ACLObject.ACLItems);
                    // ExceptAclItems is called in both directions. Example: stored {U1 Read, U2
                    // Write} and patch {U1 Read, U2 Read} give deleted = {U2 Write} and updated =
                    // {U2 Read}, so a changed access type appears once in each list.
                    aclItemsUpdated = ExceptAclItems(node.ACLObject.ACLItems, exist.ACLObject?.ACLItems ?? new List<ACLItem>());
                    // SaveAclObjectAsync, from the base class, receives the patch node rather than
                    // exist, so it persists the incoming ACL.
                    await SaveAclObjectAsync(applicationId, new[] { node });
                    // changeAcl is set only when a cascade is requested; the diff is then handed
                    // to UpdateChildrenACLJob after the UPDATE.
                    if (loopUpdateChildrenAcl)
                    {
                        changeAcl = true;
                    }
                }
                else
                {
                    //đoạn code này viết lại để bổ sung các phần code mặc định
                    if (exist.ACLObject == null)
                    {
                        // A node stored with no ACL gets an empty one whose ObjectId is the node
                        // id string, written in the same UPDATE, so a node patched without an ACL
                        // leaves with a non-null ACL and item list in its row.
                        exist.ACLObject = new ACLObject()
                        {
                            ObjectId = exist.Id.ToString(),
                            ACLItems = new List<ACLItem>()
                        };
                        updateQueryConditions += $"[{nameof(NodeEntity.ACL)}] = @{nameof(NodeEntity.ACL)}, ";
                        parameters.TryAdd($"@{nameof(NodeEntity.ACL)}", exist.ACL);

                    }
                    else if (exist.ACLObject.ACLItems == null)
                    {
                        exist.ACLObject.ACLItems = new List<ACLItem>();
                        updateQueryConditions += $"[{nameof(NodeEntity.ACL)}] = @{nameof(NodeEntity.ACL)}, ";
                        parameters.TryAdd($"@{nameof(NodeEntity.ACL)}", exist.ACL);
                    }
                }

                // Role codes cascade to descendants only when loopUpdateChildrenRelatedRoleCodes
                // is set, and the job receives node.RelatedRoleCodeObjects as the codes to apply.
                if (!String.IsNullOrWhiteSpace(node.RelatedRoleCode))
                {
                    exist.RelatedRoleCodeObjects = node.RelatedRoleCodeObjects;
                    updateQueryConditions += $"[{nameof(NodeEntity.RelatedRoleCode)}] = @{nameof(NodeEntity.RelatedRoleCode)}, ";
                    parameters.TryAdd($"@{nameof(NodeEntity.RelatedRoleCode)}", node.RelatedRoleCode);
                    if (loopUpdateChildrenRelatedRoleCodes)
                    {
                        changeRelatedRoleCodes = true;
                    }
                }

                if (!String.IsNullOrWhiteSpace(node.ImageUrl))
                {
                    exist.ImageUrl = node.ImageUrl;
                    updateQueryConditions += $"[{nameof(NodeEntity.ImageUrl)}] = @{nameof(NodeEntity.ImageUrl)}, ";
                    parameters.TryAdd($"@{nameof(NodeEntity.ImageUrl)}", node.ImageUrl);
                }

                if (node.IsPublish.HasValue)
                {
                    exist.IsPublish = node.IsPublish;
                    updateQueryConditions += $"[{nameof(NodeEntity.IsPublish)}] = @{nameof(NodeEntity.IsPublish)}, ";
                    parameters.TryAdd($"@{nameof(NodeEntity.IsPublish)}", node.IsPublish.Value);
                }

                if (node.PublishOnDate.HasValue)
                {
                    exist.PublishOnDate = node.PublishOnDate;
                    updateQueryConditions += $"[{nameof(NodeEntity.PublishOnDate)}] = @{nameof(NodeEntity.PublishOnDate)}, ";
                    parameters.TryAdd($"@{nameof(NodeEntity.PublishOnDate)}", node.PublishOnDate.Value);
                }

                if (node.PublishStartDate.HasValue)
                {
                    exist.PublishStartDate = node.PublishStartDate;
                    updateQueryConditions += $"[{nameof(NodeEntity.PublishStartDate)}] = @{nameof(NodeEntity.PublishStartDate)}, ";
                    parameters.TryAdd($"@{nameof(NodeEntity.PublishStartDate)}", node.PublishStartDate.Value);
                }

                if (node.PublishEndDate.HasValue)
                {
                    exist.PublishEndDate = node.PublishEndDate;
                    updateQueryConditions += $"[{nameof(NodeEntity.PublishEndDate)}] = @{nameof(NodeEntity.PublishEndDate)}, ";
                    parameters.TryAdd($"@{nameof(NodeEntity.PublishEndDate)}", node.PublishEndDate.Value);
                }

                if (node.IsSearchable.HasValue)
                {
                    exist.IsSearchable = node.IsSearchable;
                    updateQueryConditions += $"[{nameof(NodeEntity.IsSearchable)}] = @{nameof(NodeEntity.IsSearchable)}, ";
                    parameters.TryAdd($"@{nameof(NodeEntity.IsSearchable)}", node.IsSearchable.Value);
                }

                if (node.Content != null)
                {
                    exist.Content = node.Content;
                    updateQueryConditions += $"[{nameof(NodeEntity.Content)}] = @{nameof(NodeEntity.Content)}, ";
                    parameters.TryAdd($"@{nameof(NodeEntity.Content)}", node.Content);
                }

                // An empty RelatedObjs list counts as absent, so a patch cannot clear the related
                // objects by sending an empty list.
                if (node.RelatedObjs != null && node.RelatedObjs.Any())
                {
                    exist.RelatedObjs = node.RelatedObjs;
                    updateQueryConditions += $"[{nameof(NodeEntity.RelatedObjsJson)}] = @{nameof(NodeEntity.RelatedObjsJson)}, ";
                    parameters.TryAdd($"@{nameof(NodeEntity.RelatedObjsJson)}", node.RelatedObjsJson);
                }

                // Status is written on every patch whether or not the patch set it, so the caller
                // must send the status the node should keep.
                exist.StatusObj = node.StatusObj;
                updateQueryConditions += $"[{nameof(NodeEntity.Status)}] = @{nameof(NodeEntity.Status)}, ";
                parameters.TryAdd($"@{nameof(NodeEntity.Status)}", node.Status);

                exist.LastModifiedOnDate = node.LastModifiedOnDate;
                updateQueryConditions += $"[{nameof(NodeEntity.LastModifiedOnDate)}] = @{nameof(NodeEntity.LastModifiedOnDate)}, ";
                // The column is stamped with DateTime.UtcNow at the time the statement is built.
                parameters.TryAdd($"@{nameof(NodeEntity.LastModifiedOnDate)}", DateTime.UtcNow);

                exist.LastModifiedByUserId = node.LastModifiedByUserId;
                // This fragment has no trailing comma because it closes the SET list.
                updateQueryConditions += $"[{nameof(NodeEntity.LastModifiedByUserId)}] = @{nameof(NodeEntity.LastModifiedByUserId)} ";
                // The row's LastModifiedByUserId is bound from actorId, not from the patch.
                parameters.TryAdd($"@{nameof(NodeEntity.LastModifiedByUserId)}", actorId);

                // The WHERE clause pins both ApplicationId and Id, so a node id from another
                // application updates nothing and is left out of nodesUpdated.
                sqlUpdateQuery = $@"
UPDATE {NodeEntityTableName}
SET {updateQueryConditions}
WHERE
    [{nameof(NodeEntity.ApplicationId)}] = @ApplicationId AND
    [{nameof(NodeEntity.Id)}]= @Id
";
                // ApplicationId and Id are bound as strings.
                parameters.TryAdd($"@{nameof(NodeEntity.ApplicationId)}", applicationId.ToString());
                parameters.TryAdd($"@{nameof(NodeEntity.Id)}", exist.Id.ToString());
                using (var conn = GetConnection(applicationId))
                {
                    // Each node uses its own connection and statement, with no transaction across
                    // the loop, so nodes earlier in the list stay updated if a later one throws.
                    var affectedRows = await conn.ExecuteAsync(sqlUpdateQuery, parameters);
                    // Only exactly one affected row counts as success, and the entity added is
                    // exist, which carries the merged values.
                    if (affectedRows == 1)
                    {
                        nodesUpdated.Add(exist);
                    }
                }

                // changeAcl, changeRelatedRoleCodes and changeCompletePath are reset for each
                // node, so only a node that sets a flag queues that job, with its own ACL diff.
                if (changeAcl && loopUpdateChildrenAcl)
                {
                    // Hangfire serialises the method call and its arguments when the job is
                    // enqueued, so the job later runs on a worker with copies of these lists,
                    // after this method has returned.
                    BackgroundJob.Enqueue(() => UpdateChildrenACLJob(applicationId, exist.Id, aclItemsDeleted, aclItemsUpdated));
                }
                if (changeRelatedRoleCodes && loopUpdateChildrenRelatedRoleCodes)
                {
                    BackgroundJob.Enqueue(() => UpdateChildrenRelatedRoleCodesJob(applicationId, exist.Id, node.RelatedRoleCodeObjects, actorId));
                }
                if (changeCompletePath && loopUpdateCompletePath)
                {
                    // The path refresh is queued only after this node's UPDATE has run.
                    BackgroundJob.Enqueue(() => UpdateChildrenCompletePathJob(applicationId, exist.Id, actorId));
                }
            }

            // Cache entries are dropped by node id and by Type, and only for nodes in
            // nodesUpdated.
            if (refreshCache)
            {
                foreach (var item in nodesUpdated)
                {
                    await InvalidCache(applicationId, item.Id);
                    await InvalidCache(applicationId, item.Type);
                }
            }

            return nodesUpdated;
        }

        /// <summary>
        /// Job to update children of related role codes
        /// </summary>
        /// <param name="applicationId">Application id</param>
        /// <param name="parentNodeIds">Parent node ids whose related role codes changed</param>
        /// <param name="relatedRoleCodes">Related role codes to apply to the children</param>
        /// <param name="actorId">id user action</param>
        [DisableMultipleQueuedItemsFilter]
        public async virtual Task UpdateChildrenRelatedRoleCodesJob(Guid applicationId, List<Guid> parentNodeIds, List<string> relatedRoleCodes, Guid actorId)
        {
            // Runs the single-parent job for each id in turn, awaiting each one before the next,
            // so an exception stops the remaining ids.
            foreach (var parentNodeId in parentNodeIds)
            {
                await UpdateChildrenRelatedRoleCodesJob(applicationId, parentNodeId, relatedRoleCodes, actorId);
            }
        }

        /// <summary>
        /// Job to update children of related role codes
        /// </summary>
        /// <param name="applicationId">Application id</param>
        /// <param name="parentNodeId">Parent node id whose related role codes changed</param>
        /// <param name="relatedRoleCodes">Related role codes to apply to the children</param>
        /// <param name="actorId">id user action</param>
        [DisableMultipleQueuedItemsFilter]
        public async virtual Task UpdateChildrenRelatedRoleCodesJob(Guid applicationId, Guid parentNodeId, List<string> relatedRoleCodes, Guid actorId)
        {
            // Blank and whitespace-only codes are dropped before serialising; for example, ["A", "
            // ", ""] becomes the JSON text ["A"].
            var relatedCodesString = (System.Text.Json.JsonSerializer.Serialize<IEnumerable<string>>(relatedRoleCodes.Where(x => !string.IsNullOrWhiteSpace(x))));
            using (var conn = GetConnection(applicationId))
            {
                // Node_UpdateRelatedRoleCodes does the cascade inside the database and returns the
                // ids it changed. Dapper binds the anonymous object's properties as the parameters
                // named in the EXEC text, for example applicationId for @ApplicationId.
                var ids = await conn.QueryAsync<BaseIdEntity>(
                     "EXEC [dbo].[Node_UpdateRelatedRoleCodes] @ApplicationId, @NodeId, @RelatedRoleCodes, @ActorId",
                     new
                     {
                         applicationId,
                         nodeId = parentNodeId,
                         relatedRoleCodes = relatedCodesString,
                         actorId
                     });

                // Each returned row is invalidated by its own ApplicationId and Id, so the cache
                // follows exactly what the procedure reported.
                foreach (var item in ids)
                {
                    await InvalidCache(item.ApplicationId, item.Id);
                }
            }
        }

        /// <summary>
        /// Job to update children acl when a parent node has changed acl
        /// </summary>
        /// <param name="applicationId">Application id</param>
        /// <param name="nodeId">Parent node id where ACL changed</param>
        /// <param name="aclItemsDeleted">ACL items removed from the parent node</param>
        /// <param name="aclItemsUpdated">ACL items added or changed on the parent node</param>
        [DisableMultipleQueuedItemsFilter]
        public async virtual Task UpdateChildrenACLJob(Guid applicationId, Guid nodeId,
            IEnumerable<ACLItem> aclItemsDeleted, IEnumerable<ACLItem> aclItemsUpdated)
        {

            // Takes the diff computed in UpdatePatchInfoAsync and lets Node_UpdateChildrenAcl
            // apply it below nodeId; each list is sent to the procedure as JSON text.
            using (var conn = GetConnection(applicationId))
            {
                // An empty list is sent as an empty string, not as the JSON text [].
                var aclDeletedString = aclItemsDeleted.Any() ?
                (System.Text.Json.JsonSerializer.Serialize(aclItemsDeleted)) : string.Empty;

                var aclUpdatedString = aclItemsUpdated.Any() ?
                (System.Text.Json.JsonSerializer.Serialize(aclItemsUpdated)) : string.Empty;

                // When both lists are empty there is nothing to cascade, so the procedure is not
                // called; the connection already obtained is simply disposed.
                if (string.IsNullOrEmpty(aclDeletedString) && string.IsNullOrEmpty(aclUpdatedString))
                {
                    return;
                }

                var ids = await conn.QueryAsync<BaseIdEntity>(
                     "EXEC [dbo].[Node_UpdateChildrenAcl] @ApplicationId, @NodeId, @AclDeleted, @AclUpdated",
                     new
                     {
                         applicationId,
                         nodeId,
                         aclDeleted = aclDeletedString,
                         aclUpdated = aclUpdatedString
                     });

                // Invalidates each id the procedure reports, using that row's own ApplicationId.
                foreach (var item in ids)
                {
                    await InvalidCache(item.ApplicationId, item.Id);
                }
            }
        }
        /// <summary>
        /// actorId is not passed on; deletion goes to the base DeleteAsync with only the
        /// application and node ids.
        /// </summary>
        public virtual Task<NodeEntity> DeleteAsync(Guid applicationId, Guid nodeId, Guid actorId)
        {
            return DeleteAsync(applicationId, nodeId);
        }

        /// <summary>
        /// Calls the VirtualFolderSetRelatedObject procedure through the Entity Framework context's
        /// own connection, clears the application's cache, then returns the folder reloaded with
        /// FindAsync.
        /// </summary>
        public async virtual Task<NodeEntity> SetRelatedFolder(Guid applicationId,
            string objectType, Guid objectId,
            Guid folderId, Guid actorId)
        {
            using (var command = _dbContext.Database.GetDbConnection().CreateCommand())
            {
                command.CommandText = "VirtualFolderSetRelatedObject";
                command.CommandType = CommandType.StoredProcedure;
                command.Parameters.Add(new SqlParameter("@ApplicationId", applicationId));
                command.Parameters.Add(new SqlParameter("@ObjectType", objectType));
                command.Parameters.Add(new SqlParameter("@ObjectId", objectId));
                command.Parameters.Add(new SqlParameter("@FolderId", folderId));
                command.Parameters.Add(new SqlParameter("@ActorId", actorId));
                // A raw DbCommand needs an open connection, so the context's connection is opened
                // explicitly before the command runs.
                await _dbContext.Database.OpenConnectionAsync();
                // Any result of zero or less raises ArgumentException; ExecuteNonQuery returns -1
                // when the procedure suppresses row counts, and that also counts as failure here.
                if (await command.ExecuteNonQueryAsync() <= 0)
                    throw new ArgumentException("Cannot update folder.");
            }
            // Invalidation covers the whole application, not just this folder.
            await InvalidCache(applicationId);
            return await FindAsync(applicationId, folderId);
        }

        /// <summary>
        /// Reorders the application's virtual folders with one stored procedure call on the
        /// context's connection, which Dapper opens if it is closed, then drops the application's
        /// cache.
        /// </summary>
        [DisableMultipleQueuedItemsFilter]
        public async virtual Task ReorderFolders(Guid applicationId)
        {
            using (var connection = _dbContext.Database.GetDbConnection())
            {
                await connection.ExecuteAsync("VirtualFoldersReorder", new { ApplicationId = applicationId }, commandType: CommandType.StoredProcedure);
            }
            await InvalidCache(applicationId);
        }

        /// <summary>
        /// Leaves the tree walk to Node_GetDescendentIds. QueryAsync buffers its rows by default,
        /// so the lazy Select over them can still be enumerated after the connection is disposed.
        /// </summary>
        public async virtual Task<IEnumerable<Guid>> GetDescendantIds(Guid applicationId, Guid nodeId)
        {
            using (var conn = GetConnection(applicationId))
            {
                var ids = await conn.QueryAsync<BaseIdEntity>(
                    "EXEC [dbo].[Node_GetDescendentIds] @ApplicationId, @NodeId",
                    new { applicationId, nodeId });

                return ids.Select(x => x.Id);
            }
        }

        /// <summary>
        /// Returns direct child ids only, without paging: a null parentId selects top-level nodes
        /// through ParentId IS NULL, and a null nodeTypeObj adds no type clause.
        /// </summary>
        public async virtual Task<IEnumerable<Guid>> ListIdsByParentAsync(Guid applicationId, Guid? parentId,
            NodeTypeEnum? nodeTypeObj)
        {
            var sqlQuery = "SELECT [Id] FROM " + NodeEntityTableName + " ";
            sqlQuery += "WHERE ApplicationId=@applicationId ";
            sqlQuery += parentId.HasValue ? $"AND [{nameof(NodeEntity.ParentId)}]=@parentId " : $"AND [{nameof(NodeEntity.ParentId)}] IS NULL ";
            if (nodeTypeObj != null)
            {
                // The enum is compared as its name string, taken from nodeTypeObj?.ToString().
                sqlQuery += $"AND [{nameof(NodeEntity.NodeType)}]=@nodeType";
            }

            using (var conn = GetConnection(applicationId))
            {
                return await conn.QueryAsync<Guid>(sqlQuery, new
                {
                    applicationId,
                    parentId,
                    nodeType = nodeTypeObj?.ToString()
                });
            }
        }

        /// <summary>
        /// Extends the base condition with the node-specific filters below. Each added clause
        /// starts with AND, so the base result must be a condition that AND can follow. Parameters
        /// are added with TryAdd, so a name the base already bound keeps the base's value.
        /// </summary>
        protected virtual async Task<string> BuildQueryExpression(
            Guid applicationId,
            NodeQueryModel query,
            Dictionary<string, object> conditionParameters)
        {
            string sqlConditions = base.BuildQueryExpression(applicationId, query, conditionParameters);

            if (query.Status != null)
            {
                sqlConditions += $" AND ([Status]=@Status) ";
                // Status is bound as its integer value.
                conditionParameters.TryAdd("@Status", (int)query.Status);
            }

            // Type alone applies only when Types is null or empty; when Types has entries, this
            // method adds no Type clause.
            if (query.Types == null || !query.Types.Any())
            {
                if (!String.IsNullOrEmpty(query.Type))
                {
                    sqlConditions += $" AND [Type]=@Type ";
                    conditionParameters.TryAdd("@Type", query.Type);
                }
            }

            if (!String.IsNullOrEmpty(query.Name))
            {
                // Performs a substring match in which the value is placed between % signs in SQL,
                // so any % or _ in the input also act as wildcards.
                sqlConditions += $" AND [Name] LIKE '%' + @QueryName + '%' ";
                conditionParameters.TryAdd("@QueryName", query.Name);
            }

            // Builds one parameter per status. Example: two statuses give
            // ',@WorkflowStatus0,@WorkflowStatus1', and Substring(1, Length-1) drops the leading
            // comma to form IN (@WorkflowStatus0,@WorkflowStatus1).
            if (query.WorkflowStatus != null && query.WorkflowStatus.Any())
            {
                var idsCondition = string.Empty;
                for (int i = 0; i < query.WorkflowStatus.Count(); i++)
                {
                    idsCondition += $",@WorkflowStatus{i}";
                    conditionParameters.TryAdd($"@WorkflowStatus{i}", query.WorkflowStatus.ElementAt(i));
                }

                sqlConditions += $" AND ([{nameof(NodeEntity.WorkflowStatus)}] IN ({idsCondition.Substring(1, (idsCondition.Length - 1))})) ";
            }

            if (query.NodeTypeObj != null)
            {
                // NodeType is matched on the enum's name string.
                sqlConditions += $" AND [{nameof(NodeEntity.NodeType)}]=@NodeTypeObj ";
                conditionParameters.TryAdd("@NodeTypeObj", query.NodeTypeObj.ToString());
            }

            // The length bounds are strict, and 0 disables them: with MinDescriptionLength 10, a
            // 10-character description is excluded and an 11-character one is kept. SQL Server's
            // LEN does not count trailing spaces.
            if (query.MinDescriptionLength > 0)
            {
                sqlConditions += $" AND LEN([{nameof(NodeEntity.Description)}])>@MinDescriptionLength ";
                conditionParameters.TryAdd("@MinDescriptionLength", query.MinDescriptionLength);
            }

            if (query.MaxDescriptionLength > 0)
            {
                sqlConditions += $" AND LEN([{nameof(NodeEntity.Description)}])<@MaxDescriptionLength ";
                conditionParameters.TryAdd("@MaxDescriptionLength", query.MaxDescriptionLength);
            }

            // The Content length bounds follow the same strict rule, with 0 meaning no bound.
            if (query.MinContentLength > 0)
            {
                sqlConditions += $" AND LEN([{nameof(NodeEntity.Content)}])>@MinContentLength ";
                conditionParameters.TryAdd("@MinContentLength", query.MinContentLength);
            }

            if (query.MaxContentLength > 0)
            {
                sqlConditions += $" AND LEN([{nameof(NodeEntity.Content)}])<@MaxContentLength ";
                conditionParameters.TryAdd("@MaxContentLength", query.MaxContentLength);
            }

            // Each metadata value gets its own parameter and its own AND-ed clause over
            // MetadataJson and MetadataContentJson, so a node must match all values, not just one.
            if (query.Metadata != null && query.Metadata.Any())
            {
                for (int i = 0; i < query.Metadata.Count(); i++)
                {
                    var paramName = $"@Metadata{i}";

                    var containsQueryStr = DapperDbContextExtensions.BuildContainsQueryString(
                        new string[] {
                            nameof(NodeEntity.MetadataJson),
                            nameof(NodeEntity.MetadataContentJson),
                        },
                        paramName);

                    conditionParameters.TryAdd(paramName, query.Metadata.ElementAt(i));
                    sqlConditions += $" AND ({containsQueryStr})";
                }
            }

            // Content is matched as a substring, with the same wildcard behaviour as Name.
            if (!string.IsNullOrEmpty(query.Content))
            {
                sqlConditions += $" AND [{nameof(NodeEntity.Content)}] LIKE '%' + @Content + '%'";
                conditionParameters.TryAdd($"@Content", query.Content);
            }

            // When set, keeps only rows whose Keywords is neither NULL nor an empty string.
            if (query.ContainsEmptyKeywordsOnly)
            {
                sqlConditions += $" AND [{nameof(NodeEntity.Keywords)}] IS NOT NULL AND [{nameof(NodeEntity.Keywords)}] <> '' ";
            }

            // Each related id is checked against the ten listed columns through
            // BuildContainsQueryString, bound as a string; the clauses for different ids are
            // AND-ed, so every id must match.
            if (query.RelatedObjectIds != null && query.RelatedObjectIds.Any())
            {
                var propNames = new string[] {
                        nameof(NodeEntity.RelatedBaseCategory),
                        nameof(NodeEntity.RelatedFondId),
                        nameof(NodeEntity.RelatedRecordId),
                        nameof(NodeEntity.RelatedRecordCollectionId),
                        nameof(NodeEntity.RelatedArchiveTypeId),
                        nameof(NodeEntity.RelatedProjectId),
                        nameof(NodeEntity.RelatedTaskId),
                        nameof(NodeEntity.RelatedRespartnerId),
                        nameof(NodeEntity.RelatedRescontactId),
                        nameof(NodeEntity.ObjectId)
                    };
                for (int i = 0; i < query.RelatedObjectIds.Count(); i++)
                {
                    var paramName = $"@RelatedObjectIds{i}";

                    var containsQueryStr = DapperDbContextExtensions.BuildContainsQueryString(
                        propNames,
                        paramName);

                    conditionParameters.TryAdd(paramName, query.RelatedObjectIds.ElementAt(i).ToString());
                    sqlConditions += $" AND ({containsQueryStr})";
                }
            }

            // A non-empty ParentId means either a subtree (GetRecursive true) or direct children;
            // Guid.Empty falls through to the top-level handling below.
            if (query.ParentId.HasValue && query.ParentId.Value != Guid.Empty)
            {
                if (query.GetRecursive == true)
                {//Get decs of parentId
                    // Recursive mode needs the parent's stored CompletePath; if the parent is
                    // missing or has none, no parent clause is added and the query is not narrowed
                    // by parent at all.
                    var parentNodeEntity = await FindAsync(applicationId, query.ParentId.Value);
                    if (parentNodeEntity != null && !string.IsNullOrEmpty(parentNodeEntity.CompletePath))
                    {
                        // CompletePath is a '/'-separated list of GUIDs, and Guid.Parse throws
                        // FormatException for any segment that is not one, including the empty
                        // segment a leading or trailing slash would produce.
                        var paths = parentNodeEntity.CompletePath.Split("/").Select(x => Guid.Parse(x));
                        var pathIdsCondition = string.Empty;

                        // Example: a path of three ids binds @CompletePathId0 to @CompletePathId2,
                        // so the IN list covers every id on the parent's path, while the LIKE on
                        // @ParentId picks up every node whose CompletePath contains the parent id.
                        for (int i = 0; i < paths.Count(); i++)
                        {
                            pathIdsCondition += $",@CompletePathId{i}";
                            conditionParameters.TryAdd($"@CompletePathId{i}", paths.ElementAt(i));
                        }
                        // Nodes of type 'userfolder-map' and 'userroot-map' are excluded from the
                        // subtree result.
                        sqlConditions += $@" AND [{nameof(NodeEntity.Type)}] NOT IN ('userfolder-map','userroot-map')  
AND ([{nameof(NodeEntity.CompletePath)}] LIKE '%' + @ParentId + '%' OR 
     [{nameof(NodeEntity.Id)}] IN ({pathIdsCondition.Substring(1, (pathIdsCondition.Length - 1))}))";
                        // @ParentId is bound as a string here but as a Guid in the direct-children
                        // branch.
                        conditionParameters.TryAdd($"@ParentId", query.ParentId.ToString());
                    }
                }
                else
                {
                    // In non-recursive mode with a real parent, only direct children match.
                    sqlConditions += " AND [ParentId]=@ParentId";
                    conditionParameters.TryAdd("@ParentId", query.ParentId);
                }
            }
            else if (query.GetRecursive == false)
            {
                // This branch is reached with ParentId set to Guid.Empty or null, and the inner
                // test is true only for Guid.Empty, which is what ListByParentAsync sends for
                // top-level listings.
                if (query.ParentId != null || (query.ParentId != null && query.ParentId.Value == Guid.Empty))
                {
                    if (query.OwnerId != null)
                    {
                        // With an owner, the top level also includes the children of the owner's
                        // root node, whose id NodeUtils derives from the application and owner
                        // ids.
                        var rootUserId = NodeUtils.GenerateUsersRootNodeId(applicationId, query.OwnerId.Value);
                        conditionParameters.TryAdd($"@NodeUserId", rootUserId);
                        sqlConditions += $" AND ([ParentId] IS NULL OR [ParentId] =  @NodeUserId)";
                        return sqlConditions;
                    }

                    // Without an owner or a RootUserId, the top level means ParentId IS NULL.
                    if (!query.RootUserId.HasValue || query.RootUserId.Value == Guid.Empty)
                    {
                        sqlConditions += " AND [ParentId] IS NULL";
                        return sqlConditions;
                    }

                    // With RootUserId, the top level also includes nodes whose id appears in that
                    // user's RootNodeIds text in the user-node table, matched with LIKE on the
                    // 36-character id.
                    conditionParameters.TryAdd($"@RootUserId", query.RootUserId);
                    sqlConditions += $@" AND ([ParentId] IS NULL OR 
EXISTS(
    SELECT [UserId] 
    FROM [{UserNodeEntityTableName}] 
    WHERE 
        [RootNodeIds] LIKE '%' + CONVERT(nvarchar(36),[{nameof(NodeEntity.Id)}]) +'%' AND
        [UserId] = @RootUserId AND
        [ApplicationId] IN @ApplicationIds))";
                }
                else if (query.ParentId == null && query.CurrentParentIdOnly)
                {
                    sqlConditions += $@" AND ([ParentId] IS NULL OR 
    [ParentId] = @ParentEmptyId)";
                    conditionParameters.TryAdd($"@ParentEmptyId", query.ParentId);
                }

            }

            return sqlConditions;
        }

        /// <summary>
        /// Returns the items of source that have no equal in destination, where equal means the
        /// same ObjectId, ObjectCode, ObjectName, ObjectType and AccessType. Order follows source,
        /// and each duplicate in source is kept. The work grows with the size of source times the
        /// size of destination, and a null argument throws.
        /// </summary>
        public List<ACLItem> ExceptAclItems(List<ACLItem> source, List<ACLItem> destination)
        {
            List<ACLItem> items = new List<ACLItem>();
            for (int i = 0; i < source.Count(); i++)
            {
                // Items are compared field by field, so two items that differ only in AccessType
                // count as different; that is how a permission change becomes one deletion plus
                // one update.
                if (destination.FirstOrDefault(x => x.ObjectId == source[i].ObjectId
                && x.ObjectCode == source[i].ObjectCode
                && x.ObjectName == source[i].ObjectName
                && x.ObjectType == source[i].ObjectType
                && x.AccessType == source[i].AccessType) == null)
                {
                    items.Add(source[i]);
                }
            }
            return items;
        }
    }
}
