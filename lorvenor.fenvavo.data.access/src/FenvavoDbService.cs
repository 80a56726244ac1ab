/*
 * Keeps process-wide static paths for the database file and the data folder, and creates database
 * contexts for them. Setup must run before GetDb. Setup fixes the Config and Data folders under
 * the user's base path, creating them if missing, and marks the service ready. GetDb throws until
 * that has happened. When a flag on FenvavoService is set, GetDb also forces a database
 * initialization on the next context it creates and then clears the flag.
 */
using System;
using System.IO;
using lorvenor.fenvavo.data.access.Constants;
using lorvenor.fenvavo.data.access.Db;

namespace  lorvenor.fenvavo.data.access
{
    internal class FenvavoDbService
    {
        private static string _dbFileName;
        private static string _configPath;
        private static bool   _isSetup = false;

        static string _currentUserName { get; set; }

        /// <summary>
        /// FileService reads this to build profile image paths. It stays null until Setup has run.
        /// </summary>
        public static string DataFolderPath { get; set; }
        
        public static bool DbExists()
        {
            // Before Setup runs the file name is null, and File.Exists then returns false.
            return File.Exists(_dbFileName);
        }


        /// <summary>
        /// Creates Config and Config\Data under the given base path if missing, then points the
        /// database at Config\Fenvavo.db3.
        /// </summary>
        public static void Setup(string userName, string userBasePath)
        {
            _currentUserName = userName;
            _configPath = Path.Combine(userBasePath, "Config");

            DataFolderPath = Path.Combine(_configPath, "Data");

            foreach (var itemPath in new string [] {_configPath,DataFolderPath})
            {
                if (!Directory.Exists(itemPath))
                {
                    Directory.CreateDirectory(itemPath);
                }
            }

            _dbFileName = Path.Combine(_configPath, "Fenvavo.db3");
            _isSetup = true;
        }




        public static FenvavoDbContext GetDb()
        {
            if (!_isSetup)
            {
                throw new InvalidOperationException("Datacontext must be setup");
            }
            var db = new FenvavoDbContext(_dbFileName);
            if (FenvavoService._forceInitializationOnNextCreate)
            {
                // Passing true forces Entity Framework to run the initializer even if it already
                // ran for this context type. Clearing the flag afterwards means later contexts
                // skip it.
                db.Database.Initialize(true);
                FenvavoService._forceInitializationOnNextCreate = false;
            }
            return db;
        }

    }
}
