// Stand-in for the file-management module (GALREVAN.FileManagementService.Common.NodeUtils): the
// fixed id of a user's root node in an application.
using System.Security.Cryptography;

namespace GALREVAN.FileManagementService.Common
{
    public static class NodeUtils
    {
        /// <summary>
        /// The same application and user always give the same id.
        /// </summary>
        public static Guid GenerateUsersRootNodeId(Guid applicationId, Guid userId)
        {
            return new Guid(MD5.HashData(applicationId.ToByteArray().Concat(userId.ToByteArray()).ToArray()));
        }
    }
}
