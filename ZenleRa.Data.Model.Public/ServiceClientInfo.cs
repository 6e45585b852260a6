/*
 * Data holder for a service client's id, license key, secret key and archive file location, each a
 * string read and written through a get/set property with no checks.
 */
namespace ZenleRa.Data.Model.Public
{
    public class ServiceClientInfo
    {
        /// <summary>
        /// Each field stays null until its setter is called.
        /// </summary>
        private string id;
        private string licenseKey;
        private string secretKey;
        private string archiveFileLocation;//location for the archive file

        /// <summary>
        /// Setters accept any value, null included, and store it as given.
        /// </summary>
        public string Id
        {
            get
            {
                return id;
            }
            set
            {
                id = value;
            }
        }

        public string LicenseKey
        {
            get
            {
                return licenseKey;
            }
            set
            {
                licenseKey = value;
            }
        }

        public string SecretKey
        {
            get
            {
                return secretKey;
            }
            set
            {
                secretKey = value;
            }
        }

        public string ArchiveFileLocation
        {
            get
            {
                return archiveFileLocation;
            }
            set
            {
                archiveFileLocation = value;
            }
        }
    }

}
