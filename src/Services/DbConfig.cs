/*
 * Supplies the Oracle connection string from the application config and can encrypt the
 * connectionStrings section in place. The getter re-reads the setting on every access and throws
 * when it is missing or empty.
 */
using System;
using System.Configuration;

namespace taxpayer_terminal.Services
{
    public static class DbConfig
    {
        public static string ConnectionString
        {
            get
            {
                // From App.config
                var connStr = ConfigurationManager.ConnectionStrings["OracleDbContext"]?.ConnectionString;

                if (string.IsNullOrEmpty(connStr))
                    throw new InvalidOperationException("Connection string 'OracleDbContext' not found in App.config.");

                return connStr;
            }
        }

        /// <summary>
        /// Protects the section with the Windows DPAPI provider, only when it is not already
        /// protected, and saves just the modified parts back to the config file.
        /// </summary>
        public static void EncryptConnectionString()
        {
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            var section = config.GetSection("connectionStrings") as ConnectionStringsSection;
            if (section != null && !section.SectionInformation.IsProtected)
            {
                section.SectionInformation.ProtectSection("DataProtectionConfigurationProvider");
                config.Save(ConfigurationSaveMode.Modified);
            }
        }
    }
}
