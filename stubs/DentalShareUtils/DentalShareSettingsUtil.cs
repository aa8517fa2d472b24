// Stand-in for the maker's utility library: the settings that the CAD program keeps for the
// file-sharing server. Here they come from the environment variables named in the README.
using System;

namespace DentalShareUtils
{
    public class DentalShareSettingsUtil
    {
        public static DentalShareSettingsUtil Instance { get; } = new DentalShareSettingsUtil();

        private DentalShareSettingsUtil()
        {
        }

        /// <summary>
        /// DENTALSHARE_DOMAIN, "dentalshare" when unset.
        /// </summary>
        public string DefaultUserDomain
        {
            get { return Environment.GetEnvironmentVariable("DENTALSHARE_DOMAIN") ?? "dentalshare"; }
        }

        /// <summary>
        /// The login name that the CAD program keeps: DENTALCAD_LOGIN.
        /// </summary>
        public string DentalCadLoginName
        {
            get { return Environment.GetEnvironmentVariable("DENTALCAD_LOGIN"); }
        }

        /// <summary>
        /// The password that the CAD program keeps: DENTALCAD_PASSWORD.
        /// </summary>
        public string DentalCadPassword
        {
            get { return Environment.GetEnvironmentVariable("DENTALCAD_PASSWORD"); }
        }
    }
}
