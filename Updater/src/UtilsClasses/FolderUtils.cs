/*
 * Creates, under the destination, the parent directory of each file in the folder tree, which is
 * collected as a full update, so later writes find their directories.
 */
using System;
using System.IO;
using Updater.Models;

using DataContractModels = Updater.DataContractModels;

namespace Updater.UtilsClasses
{
    public static class FolderUtils
	{
        public static void CheckOrCreateFolders(DataContractModels.FolderModel folder, String destination)
        {

            var files = UpdateUtils.GetAllFileInfos(folder, UpdateTypes.Full, folder?.Name);
            foreach (var file in files)
            {
                UpdateUtils.GetFilePath(destination, file);
            }


            foreach (var file in files)
            {
                // CreateDirectory also makes missing intermediate levels and ignores directories
                // that already exist.
                Directory.CreateDirectory(Path.GetDirectoryName(UpdateUtils.GetFilePath(destination, file)));
            }

        }
    }
}
