/*
 * Lists partner records for one application in two passes. The first is a filtered SQL query on
 * the partner table that reads only the Id and ApplicationId columns; the second loads the full
 * entities for those ids through the inherited ListByIdsAsync. BuildQueryExpression turns the
 * query model into a parameterised WHERE text and fills a shared name-to-value dictionary.
 * BuildSearchExpression adds its keyword clauses to that same dictionary, so parameter names must
 * stay unique across both. BuildSortExpression gives the sort used by the database query and again
 * to re-sort the loaded entities in memory.
 */
using Microsoft.EntityFrameworkCore;
using GALREVAN.BaseContact.Business.ResPartners;
using GALREVAN.BaseService.DB;
using GALREVAN.BaseService.Entities;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Extensions;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.Framework.Entities;
using GALREVAN.Metadata.Common.Extensions;
using GALREVAN.ResContacts.Models;
using System.Linq;

namespace GALREVAN.ZalroLio.Business;

/// <summary>
/// Overrides the two listing methods of ResPartnerEfRepository and relies on the base class for the
/// table name and the by-id loader.
/// </summary>
public class MisarenResPartnerDapperRepository : ResPartnerEfRepository, IResPartnerRepository
{
    /// <summary>
    /// The same context is also passed to the base constructor; it is kept here to reach its
    /// database connection for the raw SQL queries.
    /// </summary>
    private readonly BaseServiceDbContext _dataContext;

    public MisarenResPartnerDapperRepository(BaseServiceDbContext dataContext,
                                         ICacheService cacheService) : base(dataContext, cacheService)
    {
        _dataContext = dataContext;
    }

    public override async Task<Pagination<ResPartnerEntity>> GetAllAsync(Guid applicationId, ResPartnerQueryModel queryModel)
    {
        // Missing paging values are written back into the caller's model, so after the call it
        // holds page size 20 and page 1 when none were given.
        queryModel.PageSize ??= 20;
        queryModel.CurrentPage ??= 1;
        // The sort is formatted here, and BuildSortExpression formats it again when it is not
        // blank.
        queryModel.Sort = QueryUtils.FormatSortInput(queryModel.Sort);

        // Filled by BuildQueryExpression and its helpers: every @name placed in the WHERE text has
        // its value here under the same key, including the leading @.
        var parameters = new Dictionary<string, object>();
        var searchQueryString = BuildQueryExpression(applicationId, queryModel, parameters);
        var sortExpression = BuildSortExpression(queryModel);

        // Only Id and ApplicationId are selected, which keeps the paging query narrow.
        // TotalRecords, CurrentPage and PageSize in the returned page come from this query.
        var paged = await _dataContext.Database.GetDbConnection()
            .GetPagedAsync<BaseIdEntity>(
                ResPartnerEntityTableName,
                $@"[{nameof(BaseIdEntity.Id)}],[{nameof(ResPartnerEntity.ApplicationId)}]",
                searchQueryString,
                parameters,
                queryModel.CurrentPage!.Value,
                queryModel.PageSize!.Value,
                sortExpression);

        // Loads the full entities for only the ids on this page, in a second round trip.
        var dataResult = await ListByIdsAsync(applicationId, paged.Content.Select(x => x.Id));

        // The in-memory sort uses the same expression as the database query, so the page keeps the
        // order chosen in SQL.
        return new Pagination<ResPartnerEntity>(dataResult.AsQueryable().ApplySorting(sortExpression),
                                                paged.TotalRecords,
                                                paged.CurrentPage,
                                                paged.PageSize);
    }

    /// <summary>
    /// Same filter as GetAllAsync, but with no total count. Sort is not normalised here, and
    /// BuildSortExpression normalises it anyway. The loaded set is sorted again because loading
    /// by id does not keep the list order.
    /// </summary>
    public override async Task<IEnumerable<ResPartnerEntity>> ListAllAsync(Guid applicationId, ResPartnerQueryModel queryModel)
    {
        // As in GetAllAsync, defaults are written into the caller's model, and the page values are
        // still passed to GetListAsync.
        queryModel.PageSize ??= 20;
        queryModel.CurrentPage ??= 1;
        var parameters = new Dictionary<string, object>();
        var searchQueryString = BuildQueryExpression(applicationId, queryModel, parameters);
        var sortExpression = BuildSortExpression(queryModel);

        // Same narrow Id and ApplicationId select as GetAllAsync, but with no total count.
        var paged = await _dataContext.Database.GetDbConnection()
            .GetListAsync<BaseIdEntity>(ResPartnerEntityTableName,
                                        $@"[{nameof(BaseIdEntity.Id)}],[{nameof(ResPartnerEntity.ApplicationId)}]",
                                        searchQueryString,
                                        parameters,
                                        queryModel.CurrentPage!.Value,
                                        queryModel.PageSize!.Value,
                                        sortExpression);

        var dataResult = await ListByIdsAsync(applicationId, paged.Select(x => x.Id));

        return dataResult.AsQueryable().ApplySorting(sortExpression);
    }

    #region private methods

    /// <summary>
    /// The WHERE body always starts with the application id match and IsDeleted = 0, then adds one
    /// AND clause for each filled filter, in a fixed order. Values are bound through
    /// conditionParameters, not inlined. Because TryAdd is used, a second value under a name
    /// already present is dropped and the first one kept.
    /// </summary>
    private string BuildQueryExpression(Guid applicationId, ResPartnerQueryModel queryModel, Dictionary<string, object> conditionParameters)
    {
        string searchQueryString = $"[{nameof(ResPartnerEntity.ApplicationId)}] = @{nameof(ResPartnerEntity.ApplicationId)} ";
        conditionParameters.TryAdd($"@{nameof(ResPartnerEntity.ApplicationId)}", applicationId);
        searchQueryString += $" AND [{nameof(ResPartnerEntity.IsDeleted)}] = 0 ";
        // FullTextSearch and ListTextSearch use the same builder, which moves its parameter index
        // past names already present, so both filters can be given together.
        if (!String.IsNullOrEmpty(queryModel.FullTextSearch))
        {
            var fullTextSearchExpresstion = BuildSearchExpression(new[] { queryModel.FullTextSearch }, conditionParameters);
            searchQueryString += $" AND ({fullTextSearchExpresstion}) ";
        }

        if (queryModel.ListTextSearch != null && queryModel.ListTextSearch.Any())
        {
            var listTextSearchExpression = BuildSearchExpression(queryModel.ListTextSearch, conditionParameters);
            searchQueryString += $" AND ({listTextSearchExpression}) ";
        }

        if (queryModel.IsActive != null)
        {
            searchQueryString += $" AND [{nameof(ResPartnerEntity.Active)}] = @{nameof(queryModel.IsActive)} ";
            conditionParameters.TryAdd($"@{nameof(queryModel.IsActive)}", queryModel.IsActive.Value);
        }

        // One lowercased parameter is matched as a substring against Name, DisplayName and Title.
        if (!string.IsNullOrWhiteSpace(queryModel.Name))
        {
            searchQueryString += $" AND ([{nameof(ResPartnerEntity.Name)}] LIKE N'%'+ @{nameof(queryModel.Name)} +'%' OR  [{nameof(ResPartnerEntity.DisplayName)}] LIKE N'%'+ @{nameof(queryModel.Name)} +'%' OR  [{nameof(ResPartnerEntity.Title)}] LIKE N'%'+ @{nameof(queryModel.Name)} +'%') ";
            conditionParameters.TryAdd($"@{nameof(queryModel.Name)}", queryModel.Name.ToLower());
        }

        if (!string.IsNullOrWhiteSpace(queryModel.NameAndVat))
        {
            searchQueryString += $" AND ([{nameof(ResPartnerEntity.Name)}] LIKE N'%'+ @{nameof(queryModel.NameAndVat)} +'%' OR [{nameof(ResPartnerEntity.Vat)}] LIKE N'%'+ @{nameof(queryModel.NameAndVat)} +'%') ";
            conditionParameters.TryAdd($"@{nameof(queryModel.NameAndVat)}", queryModel.NameAndVat.ToLower());
        }

        if (!string.IsNullOrWhiteSpace(queryModel.CodeOrName))
        {
            searchQueryString += $" AND ([{nameof(ResPartnerEntity.Code)}] LIKE N'%'+ @{nameof(queryModel.CodeOrName)} +'%' OR [{nameof(ResPartnerEntity.Name)}] LIKE N'%'+ @{nameof(queryModel.CodeOrName)} +'%') ";
            conditionParameters.TryAdd($"@{nameof(queryModel.CodeOrName)}", queryModel.CodeOrName.ToLower());
        }

        if (!string.IsNullOrWhiteSpace(queryModel.Type))
        {
            searchQueryString += $" AND [{nameof(ResPartnerEntity.Type)}] = @{nameof(ResPartnerEntity.Type)} ";
            conditionParameters.TryAdd($"@{nameof(ResPartnerEntity.Type)}", queryModel.Type);
        }

        if (queryModel.IsCustomer != null)
        {
            searchQueryString += $" AND [{nameof(ResPartnerEntity.Customer)}] = @{nameof(queryModel.IsCustomer)} ";
            conditionParameters.TryAdd($"@{nameof(queryModel.IsCustomer)}", queryModel.IsCustomer.Value);
        }

        if (queryModel.IsEmployee != null)
        {
            searchQueryString += $" AND [{nameof(ResPartnerEntity.Employee)}] = @{nameof(queryModel.IsEmployee)} ";
            conditionParameters.TryAdd($"@{nameof(queryModel.IsEmployee)}", queryModel.IsEmployee.Value);
        }

        // The metadata builder adds its own entries to conditionParameters, and its clause is
        // appended only when it returns text.
        if (queryModel.MetaDataQueries != null && queryModel.MetaDataQueries.Any())
        {
            var metadataQuery = queryModel.MetaDataQueries.BuildMetadataQuery<ResPartnerEntity>(conditionParameters);
            if (!string.IsNullOrEmpty(metadataQuery))
            {
                searchQueryString += $" AND ({metadataQuery})";
            }
        }

        if (queryModel.IsSupplier != null)
        {
            searchQueryString += $" AND [{nameof(ResPartnerEntity.Supplier)}] = @{nameof(queryModel.IsSupplier)} ";
            conditionParameters.TryAdd($"@{nameof(queryModel.IsSupplier)}", queryModel.IsSupplier.Value);
        }

        if (queryModel.IsSmallStreet != null)
        {
            searchQueryString += $" AND [{nameof(ResPartnerEntity.IsSmallStreet)}] = @{nameof(queryModel.IsSmallStreet)} ";
            conditionParameters.TryAdd($"@{nameof(queryModel.IsSmallStreet)}", queryModel.IsSmallStreet.Value);
        }

        if (queryModel.UserId != null)
        {
            searchQueryString += $" AND [{nameof(ResPartnerEntity.UserId)}] = @{nameof(ResPartnerEntity.UserId)} ";
            conditionParameters.TryAdd($"@{nameof(ResPartnerEntity.UserId)}", queryModel.UserId.Value);
        }

        // A substring match against the raw UserInfoJson text, not a lookup inside the JSON.
        if (!String.IsNullOrEmpty(queryModel.UserInfo))
        {
            searchQueryString += $" AND [{nameof(ResPartnerEntity.UserInfoJson)}] LIKE '%' + @UserInfo + '%' ";
            conditionParameters.TryAdd($"@UserInfo", queryModel.UserInfo);
        }

        if (queryModel.ParentId != null)
        {
            searchQueryString += $" AND [{nameof(ResPartnerEntity.ParentId)}] = @{nameof(ResPartnerEntity.ParentId)} ";
            conditionParameters.TryAdd($"@{nameof(ResPartnerEntity.ParentId)}", queryModel.ParentId.Value);
        }

        // Each id gets its own parameter. For three ids the text builds as
        // ",@ListId0,@ListId1,@ListId2", and Substring(1) drops the leading comma. The Any check
        // guarantees the text is not empty at that point.
        if (queryModel.ListId != null && queryModel.ListId.Any())
        {
            string selectIds = string.Empty;
            for (int i = 0; i < queryModel.ListId.Count(); i++)
            {
                selectIds += $",@ListId{i}";
                conditionParameters.TryAdd($"@ListId{i}", queryModel.ListId.ElementAt(i));
            }
            searchQueryString += $" AND ([{nameof(BaseIdEntity.Id)}] IN ({selectIds.Substring(1, selectIds.Length - 1)})) ";
        }

        if (queryModel.IsSynchronized != null)
        {
            searchQueryString += $" AND [{nameof(ResPartnerEntity.IsSynchronized)}] = @{nameof(queryModel.IsSynchronized)} ";
            conditionParameters.TryAdd($"@{nameof(queryModel.IsSynchronized)}", queryModel.IsSynchronized.Value);
        }

        if (queryModel.CheckInStatus != null)
        {
            searchQueryString += $" AND [{nameof(ResPartnerEntity.CheckInStatus)}] = @{nameof(ResPartnerEntity.CheckInStatus)} ";
            conditionParameters.TryAdd($"@{nameof(ResPartnerEntity.CheckInStatus)}", queryModel.CheckInStatus.Value);
        }

        // List filters bind each value as the prefix plus an index, for example @ListProvince0 and
        // @ListProvince1.
        if (queryModel.ListProvince != null && queryModel.ListProvince.Any())
        {
            searchQueryString += $" AND [{nameof(ResPartnerEntity.Province)}] IN ({BuildInParameters(queryModel.ListProvince, nameof(queryModel.ListProvince), conditionParameters)}) ";
        }

        if (queryModel.ListDistrict != null && queryModel.ListDistrict.Any())
        {
            searchQueryString += $" AND [{nameof(ResPartnerEntity.District)}] IN ({BuildInParameters(queryModel.ListDistrict, nameof(queryModel.ListDistrict), conditionParameters)}) ";
        }

        if (queryModel.ListWard != null && queryModel.ListWard.Any())
        {
            searchQueryString += $" AND [{nameof(ResPartnerEntity.Ward)}] IN ({BuildInParameters(queryModel.ListWard, nameof(queryModel.ListWard), conditionParameters)}) ";
        }

        // The single Province value applies only when ListProvince is null or empty, so a list
        // filter takes precedence; District and Ward follow the same rule.
        if (!string.IsNullOrEmpty(queryModel.Province) && (queryModel.ListProvince == null || !queryModel.ListProvince.Any()))
        {
            searchQueryString += $" AND [{nameof(ResPartnerEntity.Province)}] = @{nameof(queryModel.Province)} ";
            conditionParameters.TryAdd($"@{nameof(queryModel.Province)}", queryModel.Province);
        }

        if (!string.IsNullOrEmpty(queryModel.District) && (queryModel.ListDistrict == null || !queryModel.ListDistrict.Any()))
        {
            searchQueryString += $" AND [{nameof(ResPartnerEntity.District)}] = @{nameof(queryModel.District)} ";
            conditionParameters.TryAdd($"@{nameof(queryModel.District)}", queryModel.District);
        }

        if (!string.IsNullOrEmpty(queryModel.Ward) && (queryModel.ListWard == null || !queryModel.ListWard.Any()))
        {
            searchQueryString += $" AND [{nameof(ResPartnerEntity.Ward)}] = @{nameof(queryModel.Ward)} ";
            conditionParameters.TryAdd($"@{nameof(queryModel.Ward)}", queryModel.Ward);
        }

        if (!string.IsNullOrEmpty(queryModel.Vat))
        {
            // The column name comes from the query model's property name, which gives [Vat].
            searchQueryString += $" AND [{nameof(queryModel.Vat)}] = @{nameof(queryModel.Vat)} ";
            conditionParameters.TryAdd($"@{nameof(queryModel.Vat)}", queryModel.Vat);
        }

        // FromDate and ToDate are inclusive bounds on Date, and either one can be given alone.
        if (queryModel.FromDate != null)
        {
            searchQueryString += $" AND [{nameof(ResPartnerEntity.Date)}] >= @{nameof(queryModel.FromDate)}";
            conditionParameters.TryAdd($"@{nameof(queryModel.FromDate)}", queryModel.FromDate);
        }

        if (queryModel.ToDate != null)
        {
            searchQueryString += $" AND [{nameof(ResPartnerEntity.Date)}] <= @{nameof(queryModel.ToDate)}";
            conditionParameters.TryAdd($"@{nameof(queryModel.ToDate)}", queryModel.ToDate);
        }

        if (queryModel.Codes != null && queryModel.Codes.Any())
        {
            searchQueryString += $" AND [{nameof(ResPartnerEntity.Code)}] IN ({BuildInParameters(queryModel.Codes, nameof(queryModel.Codes), conditionParameters)}) ";
        }

        return searchQueryString;
    }

    private static string BuildInParameters(IEnumerable<string> values, string parameterPrefix, Dictionary<string, object> conditionParameters)
    {
        return string.Join(",", values.Select((value, index) =>
        {
            var parameterName = $"@{parameterPrefix}{index}";
            conditionParameters.TryAdd(parameterName, value);
            return parameterName;
        }));
    }

    /// <summary>
    /// When no sort is given it falls back to Id, then Name; otherwise QueryUtils formats the
    /// caller's sort. The same string goes to the database call and to ApplySorting.
    /// </summary>
    private string BuildSortExpression(ResPartnerQueryModel queryModel)
    {
        string sortExpression;

        if (string.IsNullOrWhiteSpace(queryModel.Sort))
        {
            sortExpression = $"-{nameof(ResPartnerEntity.Id)},+{nameof(ResPartnerEntity.Name)}";
        }
        else
        {
            sortExpression = QueryUtils.FormatSortInput(queryModel.Sort);
        }

        return sortExpression;
    }
    /// <summary>
    /// Builds an OR of clauses for a set of keywords. Each keyword is matched against the eight
    /// partner columns through BuildContainsQueryString, and all keywords together are matched
    /// against FieldValues inside the MetadataContent JSON. Both callers pass at least one keyword.
    /// Because the method is protected virtual, a subclass can change the columns or the shape of
    /// the clause.
    /// </summary>
    protected virtual string BuildSearchExpression(IEnumerable<string> keywords, Dictionary<string, object?> conditionParameters)
    {
        var searchQueryString = string.Empty;

        var columns = new[]{
            nameof(ResPartnerEntity.Code),
            nameof(ResPartnerEntity.Vat),
            nameof(ResPartnerEntity.Name),
            nameof(ResPartnerEntity.Email),
            nameof(ResPartnerEntity.PhoneNumber),
            nameof(ResPartnerEntity.Mobile),
            nameof(ResPartnerEntity.Street),
            nameof(ResPartnerEntity.DisplayName)
        };

        // Finds the first free @ListTextSearch index so that a second call does not reuse names.
        // If FullTextSearch has already added @ListTextSearch0, a ListTextSearch with two keywords
        // binds @ListTextSearch1 and @ListTextSearch2.
        var offset = 0;
        while (conditionParameters.ContainsKey($"@ListTextSearch{offset}"))
        {
            offset++;
        }

        // Each per-keyword clause starts with " OR"; only the first of these is removed further
        // down.
        for (int i = 0; i < keywords.Count(); i++)
        {
            var keywordParameter = $"@ListTextSearch{i + offset}";
            searchQueryString += $" OR{columns.BuildContainsQueryString(keywordParameter)}";

            conditionParameters.TryAdd($"{keywordParameter}", keywords.ElementAt(i));
        }

        // OPENJSON reads MetadataContent as JSON rows and exposes FieldName and FieldValues as
        // columns. The EXISTS is true when any row's FieldValues contains any keyword. The WHERE
        // is left open here, and its closing parenthesis is added to valueQuery below.
        searchQueryString += $@" OR EXISTS (
            SELECT 1
            FROM OPENJSON({nameof(ResPartnerEntity.MetadataContent)})
            WITH (
                FieldName NVARCHAR(100),
                FieldValues NVARCHAR(100)
            ) AS Meta
            WHERE  
         ";

        var valueQuery = string.Empty;

        for (int i = 0; i < keywords.Count(); i++)
        {
            var keywordParameter = $"@ListTextSearch{i + offset}";
            valueQuery += $" OR Meta.FieldValues LIKE N'%' + {keywordParameter} + '%'";
        }

        // Closes the EXISTS that was opened above.
        valueQuery += ")";

        // IndexOf finds the leading " OR" at position 1, so keeping only the text after it removes
        // that first OR while the later ones join the keyword tests.
        var trimValueQueryIndex = valueQuery.IndexOf("OR");
        valueQuery = valueQuery.Substring(trimValueQueryIndex + 2, valueQuery.Length - trimValueQueryIndex - 2);

        // The same trim for the column clauses. For two keywords the result reads "<keyword0
        // columns> OR <keyword1 columns> OR EXISTS (... WHERE Meta.FieldValues LIKE ... OR
        // Meta.FieldValues LIKE ...)".
        var trimSearchQueryIndex = searchQueryString.IndexOf("OR");

        searchQueryString = searchQueryString.Substring(trimSearchQueryIndex + 2, searchQueryString.Length - trimSearchQueryIndex - 2);

        searchQueryString += valueQuery;

        return searchQueryString;
    }

    #endregion
}
