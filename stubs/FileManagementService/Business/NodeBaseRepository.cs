// Stand-in for the file-management module (GALREVAN.FileManagementService.Business.NodeBaseRepository):
// the base of node repositories. Reads and saves nodes through EF Core on FileMngDataContext, keeps
// read nodes in the cache, builds the base of the Dapper filter and sort, and gives Dapper a new
// connection of the context's provider to the application's database.
using System.Data;
using System.Data.Common;
using GALREVAN.FileManagementService.Business.ModelFactories.Metadata;
using GALREVAN.FileManagementService.DB;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Entities.Enums;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Common.Extensions;
using GALREVAN.Framework.DB;
using GALREVAN.Framework.Hangfire;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.FileManagementService.Business
{
    public class NodeBaseRepository
    {
        /// <summary>
        /// The users' root-node table of the production database; the stand-in context has no such table.
        /// </summary>
        protected const string UserNodeEntityTableName = "UserNode";

        protected readonly FileMngDataContext _dbContext;
        private readonly IDbConnectionStringResolver _dbConnectionStringResolver;
        private readonly ICacheService _cacheService;
        private readonly INodeCacheKeyBuilder _nodeCacheKeyBuilder;

        public NodeBaseRepository(FileMngDataContext dbContext, IDbConnectionStringResolver dbConnectionStringResolver, ICacheService cacheService,
            INodeCacheKeyBuilder nodeCacheKeyBuilder, IMetadataFactory metadataFactory, IACLItemRepository aclItemRepository, IMetadataRepository metadataRepository)
        {
            _dbContext = dbContext;
            _dbConnectionStringResolver = dbConnectionStringResolver;
            _cacheService = cacheService;
            _nodeCacheKeyBuilder = nodeCacheKeyBuilder;
        }

        protected string NodeEntityTableName => _dbContext.Model.FindEntityType(typeof(NodeEntity)).GetTableName();

        protected IDbConnection GetConnection(Guid applicationId)
        {
            var connection = DbProviderFactories.GetFactory(_dbContext.Database.GetDbConnection()).CreateConnection();
            connection.ConnectionString = _dbConnectionStringResolver.GetConnectionString(applicationId);
            return connection;
        }

        /// <summary>
        /// Points the context at the application's database.
        /// </summary>
        protected void ChangeDatabase(Guid applicationId)
        {
            var connectionString = _dbConnectionStringResolver.GetConnectionString(applicationId);
            if (_dbContext.Database.GetConnectionString() != connectionString)
                _dbContext.Database.SetConnectionString(connectionString);
        }

        public Task<NodeEntity> FindAsync(Guid applicationId, Guid id)
        {
            return FindAsync(applicationId, id, false);
        }

        public virtual async Task<NodeEntity> FindAsync(Guid applicationId, Guid id, bool ignoreCache)
        {
            if (ignoreCache)
                return await LoadAsync(applicationId, id);
            return await _cacheService.GetOrCreate(await BuildNodeCacheKey(applicationId, id), () => LoadAsync(applicationId, id));
        }

        /// <summary>
        /// An empty type matches a node of any type.
        /// </summary>
        public virtual async Task<NodeEntity> FindAsync(Guid applicationId, string type, Guid id)
        {
            var node = await FindAsync(applicationId, id);
            return string.IsNullOrEmpty(type) || node?.Type == type ? node : null;
        }

        public virtual Task<IEnumerable<NodeEntity>> ListByIdsAsync(Guid applicationId, IEnumerable<Guid> ids)
        {
            return ListByIdsAsync(applicationId, ids, false);
        }

        /// <summary>
        /// The nodes in the order of the ids; ids with no node are skipped.
        /// </summary>
        public virtual async Task<IEnumerable<NodeEntity>> ListByIdsAsync(Guid applicationId, IEnumerable<Guid> ids, bool ignoreCache)
        {
            var nodes = new List<NodeEntity>();
            foreach (var id in ids.Distinct())
            {
                var node = await FindAsync(applicationId, id, ignoreCache);
                if (node != null)
                    nodes.Add(node);
            }
            return nodes;
        }

        /// <summary>
        /// Adds new nodes and updates stored ones (keeping their creation fields), with their
        /// complete path, name and code rebuilt from the parent. With loopUpdateCompletePath the
        /// children of a node whose path changed are rebuilt too; with refreshCache the saved nodes
        /// leave the cache.
        /// </summary>
        public virtual async Task<IEnumerable<NodeEntity>> SaveAsync(Guid applicationId, IEnumerable<NodeEntity> nodes,
            bool loopUpdateCompletePath, bool refreshCache, Guid? actorId)
        {
            ChangeDatabase(applicationId);
            var saved = new List<NodeEntity>();
            foreach (var node in nodes)
            {
                if (node.Id == Guid.Empty)
                    node.Id = Guid.NewGuid();
                node.ApplicationId = applicationId;
                node.LastModifiedOnDate = DateTime.UtcNow;
                node.LastModifiedByUserId = actorId;
                await FillCompletePathInfo(applicationId, node);

                var exist = await _dbContext.NodeEntities.FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.Id == node.Id);
                var pathChanged = exist != null && (exist.CompletePath != node.CompletePath || exist.CompleteName != node.CompleteName || exist.CompleteCode != node.CompleteCode);
                if (exist == null)
                {
                    node.CreatedOnDate = node.LastModifiedOnDate;
                    node.CreatedByUserId = actorId;
                    _dbContext.NodeEntities.Add(node);
                    exist = node;
                }
                else
                {
                    node.CreatedOnDate = exist.CreatedOnDate;
                    node.CreatedByUserId = exist.CreatedByUserId;
                    _dbContext.Entry(exist).CurrentValues.SetValues(node);
                }
                // Saved one by one, so a child saved after its new parent finds the parent's path.
                await _dbContext.SaveChangesAsync();
                saved.Add(exist);

                if (loopUpdateCompletePath && pathChanged)
                    await UpdateChildrenCompletePathJob(applicationId, exist.Id, actorId ?? Guid.Empty);
                if (refreshCache)
                    await InvalidCache(applicationId, exist.Id);
            }
            return saved;
        }

        public virtual async Task<NodeEntity> DeleteAsync(Guid applicationId, Guid nodeId)
        {
            ChangeDatabase(applicationId);
            var node = await _dbContext.NodeEntities.FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.Id == nodeId);
            if (node == null)
                return null;
            _dbContext.NodeEntities.Remove(node);
            await _dbContext.SaveChangesAsync();
            await InvalidCache(applicationId, nodeId);
            return node;
        }

        /// <summary>
        /// Job to rebuild the complete path, name and code of the children (and theirs, down the
        /// tree) of a node whose path changed.
        /// </summary>
        [DisableMultipleQueuedItemsFilter]
        public virtual async Task UpdateChildrenCompletePathJob(Guid applicationId, Guid parentNodeId, Guid actorId)
        {
            ChangeDatabase(applicationId);
            var children = await _dbContext.NodeEntities.Where(x => x.ApplicationId == applicationId && x.ParentId == parentNodeId).ToListAsync();
            foreach (var child in children)
            {
                await FillCompletePathInfo(applicationId, child);
                child.LastModifiedOnDate = DateTime.UtcNow;
                child.LastModifiedByUserId = actorId;
            }
            await _dbContext.SaveChangesAsync();

            foreach (var child in children)
            {
                await InvalidCache(applicationId, child.Id);
                await UpdateChildrenCompletePathJob(applicationId, child.Id, actorId);
            }
        }

        /// <summary>
        /// Sets the node's CompletePath (ids), CompleteName and CompleteCode: the parent's, then
        /// "/" and the node's own. Changes the node in memory only.
        /// </summary>
        protected virtual async Task FillCompletePathInfo(Guid applicationId, NodeEntity node)
        {
            var parent = node.ParentId.HasValue ? await FindAsync(applicationId, node.ParentId.Value, true) : null;
            node.CompletePath = JoinPath(parent?.CompletePath, node.Id.ToString());
            node.CompleteName = JoinPath(parent?.CompleteName, node.Name);
            node.CompleteCode = JoinPath(parent?.CompleteCode, node.Code);
        }

        protected virtual Task SaveMetadataAsync(Guid applicationId, IEnumerable<NodeEntity> nodes)
        {
            return SaveStoredNodesAsync(applicationId, nodes, (stored, node) => stored.MetadataJson = node.MetadataJson);
        }

        protected virtual Task SaveMetadataContentAsync(Guid applicationId, IEnumerable<NodeEntity> nodes)
        {
            return SaveStoredNodesAsync(applicationId, nodes, (stored, node) => stored.MetadataContentJson = node.MetadataContentJson);
        }

        protected virtual Task SaveAclObjectAsync(Guid applicationId, IEnumerable<NodeEntity> nodes)
        {
            return SaveStoredNodesAsync(applicationId, nodes, (stored, node) => stored.ACL = node.ACL);
        }

        /// <summary>
        /// The application's nodes (files only with IncludeFile), narrowed by the listed Types, the
        /// owner and the related roles when the query gives them.
        /// </summary>
        protected virtual string BuildQueryExpression(Guid applicationId, NodeQueryModel query, Dictionary<string, object> conditionParameters)
        {
            var sqlConditions = $"[{nameof(NodeEntity.ApplicationId)}] IN @ApplicationIds";
            conditionParameters.TryAdd("@ApplicationIds", new[] { applicationId });

            if (!query.IncludeFile)
            {
                sqlConditions += $" AND ([{nameof(NodeEntity.NodeType)}] IS NULL OR [{nameof(NodeEntity.NodeType)}] <> @FileNodeType)";
                conditionParameters.TryAdd("@FileNodeType", NodeTypeEnum.File.ToString());
            }

            if (query.Types != null && query.Types.Any())
            {
                sqlConditions += $" AND [{nameof(NodeEntity.Type)}] IN @Types";
                conditionParameters.TryAdd("@Types", query.Types);
            }

            if (query.OwnerId.HasValue)
            {
                sqlConditions += $" AND [{nameof(NodeEntity.OwnerId)}] = @OwnerId";
                conditionParameters.TryAdd("@OwnerId", query.OwnerId.Value);
            }

            // RelatedRoleCode holds a JSON array of codes; a node assigned to any listed role matches.
            if (query.RelatedRoles != null && query.RelatedRoles.Any())
            {
                var roleConditions = query.RelatedRoles.Select((role, i) =>
                {
                    conditionParameters.TryAdd($"@RelatedRole{i}", $"%\"{role}\"%");
                    return $"[{nameof(NodeEntity.RelatedRoleCode)}] LIKE @RelatedRole{i}";
                }).ToList();
                sqlConditions += $" AND ({string.Join(" OR ", roleConditions)})";
            }

            return sqlConditions;
        }

        /// <summary>
        /// By name when the query gives no sort.
        /// </summary>
        protected virtual string BuildSortExpression(NodeQueryModel query)
        {
            return string.IsNullOrWhiteSpace(query.Sort) ? $"+{nameof(NodeEntity.Name)}" : QueryUtils.FormatSortInput(query.Sort);
        }

        protected virtual async Task InvalidCache(Guid applicationId, Guid nodeId)
        {
            _cacheService.Remove(await BuildNodeCacheKey(applicationId, nodeId));
        }

        /// <summary>
        /// Nodes are not cached by type, so this drops the whole application's nodes.
        /// </summary>
        protected virtual Task InvalidCache(Guid applicationId, string type)
        {
            return InvalidCache(applicationId);
        }

        protected virtual Task InvalidCache(Guid applicationId)
        {
            _cacheService.Remove(_nodeCacheKeyBuilder.BuildApplicationKey(applicationId));
            return Task.CompletedTask;
        }

        private async Task<NodeEntity> LoadAsync(Guid applicationId, Guid id)
        {
            ChangeDatabase(applicationId);
            return await _dbContext.NodeEntities.AsNoTracking().FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.Id == id);
        }

        private async Task<string> BuildNodeCacheKey(Guid applicationId, Guid nodeId)
        {
            var applicationStamp = await _cacheService.GetOrCreate(_nodeCacheKeyBuilder.BuildApplicationKey(applicationId),
                () => Task.FromResult(Guid.NewGuid().ToString()));
            return _nodeCacheKeyBuilder.BuildNodeKey(applicationId, applicationStamp, nodeId);
        }

        private async Task SaveStoredNodesAsync(Guid applicationId, IEnumerable<NodeEntity> nodes, Action<NodeEntity, NodeEntity> copy)
        {
            ChangeDatabase(applicationId);
            foreach (var node in nodes)
            {
                var stored = await _dbContext.NodeEntities.FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.Id == node.Id);
                if (stored != null)
                    copy(stored, node);
            }
            await _dbContext.SaveChangesAsync();
        }

        private static string JoinPath(string parentPath, string part)
        {
            return string.IsNullOrEmpty(parentPath) ? part : $"{parentPath}/{part}";
        }
    }
}
