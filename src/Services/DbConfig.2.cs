/*
 * Supplies the Oracle connection string from the application configuration, failing fast when it
 * is absent, and can encrypt the connectionStrings section of the executable's config file in
 * place.
 */
using System;
using System.Configuration;

namespace taxpayer_terminal.Services
{
    public static class DbConfig
    {
        /// <summary>
        /// The value is read afresh on every access, and a missing or empty OracleDbContext entry
        /// throws InvalidOperationException instead of returning null.
        /// </summary>
        public static string ConnectionString
        {
            get
            {
                var connString = ConfigurationManager.ConnectionStrings["OracleDbContext"]?.ConnectionString;
                if (string.IsNullOrEmpty(connString))
                {
                    throw new InvalidOperationException("Connection string 'OracleDbContext' not found in App.config.");
                }
                return connString;
            }
        }

        // ميثود لتشفير الـ App.config إذا أردت حماية كلمة السر على العملاء
        public static void EncryptConnectionString()
        {
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            var section = config.GetSection("connectionStrings") as ConnectionStringsSection;

            // Sections that are already protected are skipped, so repeated calls do not encrypt
            // twice. ConfigurationManager decrypts a protected section transparently when it is
            // read.
            if (section != null && !section.SectionInformation.IsProtected)
            {
                section.SectionInformation.ProtectSection("DataProtectionConfigurationProvider");
                config.Save();
            }
        }
    }
}
