using System;
using System.IO;
using lorvenor.fenvavo.data.access.Constants;

namespace lorvenor.fenvavo.data.access.Helpers
{
    public static class FileHelper
    {
        public const string ImportFolderName = "Import";
        public const string FileFolderName = "Files";

        /// <summary>
        /// Import images resolve under the user's base folder and patient images under the photos
        /// folder; a rooted path stays as it is.
        /// </summary>
        public static string GetAbsolutePath(string relatedPath, bool isImport)
        {
            if (relatedPath == null || Path.IsPathRooted(relatedPath))
            {
                return relatedPath;
            }

            return Path.Combine(isImport ? FenvavoService.UserBasePath : FenvavoService.PhotosPath, relatedPath);
        }

        /// <summary>
        /// Appends a dated entry to Logs\yyyy-MM-dd.log under the user's base folder.
        /// </summary>
        public static void CreateLogFile(string title, string text)
        {
            string folder = Path.Combine(FenvavoService.UserBasePath, "Logs");
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, DateTime.Now.ToString("yyyy-MM-dd") + ".log"),
                string.Format("{0} {1}{2}{3}{2}", DateTime.Now, title, Environment.NewLine, text));
        }

        public static string DateForAPI(this DateTime date)
        {
            return date.ToUniversalTime().ToString(APPConstants.DATE_FORMAT);
        }
    }
}
