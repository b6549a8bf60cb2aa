/*
 * Drives the file-management node and folder repositories under a fresh application id. A node
 * saved under a parent gets a path of ids and a name path, both joined with "/". Single fields are
 * then updated through separate calls, and the searchable flag is set on several nodes at once.
 * Children of a folder are listed, counted and paged, optionally leaving out files. Reads under a
 * random application id come back empty.
 */
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Entities.Enums;
using GALREVAN.FileManagementService.Models;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.ZalroLio.Business.Tests.Hooks
{
    [Collection(nameof(Fixture))]
    public class NodeRepositoryTests(Fixture fixture)
    {
        private readonly Guid _app = Guid.NewGuid();
        private readonly Guid _actor = Guid.NewGuid();

        [Fact]
        public async Task Saves_a_nodes_keywords_description_content_labels_and_searchable_flag()
        {
            using var scope = fixture.Scope();
            var nodes = scope.ServiceProvider.GetRequiredService<INodeRepository>();
            var folder = await nodes.SaveAsync(_app, new NodeEntity { Name = "Contracts", Code = "CT", NodeType = "Folder" }, _actor);
            var file = await nodes.SaveAsync(_app, new NodeEntity { ParentId = folder.Id, Name = "a.pdf", Code = "A", NodeType = "File" }, _actor);
            // The file's paths are its parent's with its own part added: "{folderId}/{fileId}" and
            // "Contracts/a.pdf".
            Assert.Equal(($"{folder.Id}/{file.Id}", "Contracts/a.pdf"), (file.CompletePath, file.CompleteName));
            // Keywords stay null until SaveKeywordsAsync sets them.
            Assert.Null((await nodes.FindAsync(_app, file.Id)).Keywords);

            await nodes.SaveKeywordsAsync(_app, file.Id, "vat,invoice", _actor);
            await nodes.SaveDescriptionAsync(_app, file.Id, "Signed contract", _actor);
            await nodes.SaveContentAsync(_app, file.Id, "page one", _actor);
            await nodes.SaveLabelsAsync(_app, file.Id, new List<LabelsObj> { new() { Code = "URG", Name = "Urgent" } }, _actor);
            // The returned count is the number of nodes updated, one for each of the two ids.
            Assert.Equal(2, await nodes.SaveIsSearchableAsync(_app, new List<Guid> { folder.Id, file.Id }, true, _actor));

            // The cached node was dropped by each save, so this reads the stored row.
            var found = await nodes.FindAsync(_app, file.Id);
            // LastModifiedByUserId is expected to be the actor passed to the field saves.
            Assert.Equal(("vat,invoice", "Signed contract", "page one", true, _actor), (found.Keywords, found.Description, found.Content, found.IsSearchable, found.LastModifiedByUserId));
            Assert.Equal("Urgent", Assert.Single(found.LabelsObjs).Name);
            Assert.True((await nodes.FindAsync(_app, folder.Id)).IsSearchable);
        }

        [Fact]
        public async Task Lists_a_folders_children()
        {
            using var scope = fixture.Scope();
            var nodes = scope.ServiceProvider.GetRequiredService<INodeRepository>();
            var folders = scope.ServiceProvider.GetRequiredService<IFolderRepository>();
            var folder = await nodes.SaveAsync(_app, new NodeEntity { Name = "Invoices", NodeType = "Folder" }, _actor);
            var sub = await nodes.SaveAsync(_app, new NodeEntity { ParentId = folder.Id, Name = "B-2024", NodeType = "Folder" }, _actor);
            var file = await nodes.SaveAsync(_app, new NodeEntity { ParentId = folder.Id, Name = "A.pdf", NodeType = "File" }, _actor);
            await nodes.SaveAsync(_app, new NodeEntity { ParentId = sub.Id, Name = "C.pdf", NodeType = "File" }, _actor);

            // With no node type both files and folders are listed, A.pdf ahead of B-2024 although
            // B-2024 was saved first. C.pdf sits under the subfolder, so it is not a direct child.
            Assert.Equal(new[] { "A.pdf", "B-2024" }, (await folders.ListByParentAsync(_app, folder.Id, null)).Select(x => x.Name));
            Assert.Equal(file.Id, Assert.Single(await folders.ListByParentAsync(_app, folder.Id, NodeTypeEnum.File)).Id);
            // Both sides are sorted, so this checks the ids and not their order.
            Assert.Equal(new[] { sub.Id, file.Id }.OrderBy(x => x), (await folders.ListIdsByParentAsync(_app, folder.Id, null)).OrderBy(x => x));
            // The same folder id under another application id lists nothing.
            Assert.Empty(await folders.ListByParentAsync(Guid.NewGuid(), folder.Id, null));

            // Without IncludeFile only folders count as children.
            Assert.True(await folders.ContainsChild(_app, folder.Id));
            // The subfolder holds only a file, so it counts as having no child.
            Assert.False(await folders.ContainsChild(_app, sub.Id));

            // IncludeFile brings the file back in; TotalRecords counts all 2 matches, while page 2
            // of size 1 holds only the second, B-2024, in the same order as above.
            var page = await nodes.GetAllAsync(_app, new NodeQueryModel { ParentId = folder.Id, IncludeFile = true, PageSize = 1, CurrentPage = 2 });
            Assert.Equal((2, "B-2024"), (page.TotalRecords, Assert.Single(page.Content).Name));
        }
    }
}
