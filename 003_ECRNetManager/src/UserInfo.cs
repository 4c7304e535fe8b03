using System;

namespace ECRNetManager
{
    /// <summary>
    /// The logged-in user's rights in one company: one per company line of the Login reply.
    /// </summary>
    public class UserInfo
    {
        public int IdFirma { get; set; }
        public int IdUser { get; set; }
        public bool Admin { get; set; }
        public string UserName { get; set; }

        /// <summary>
        /// Reads a line such as "IdFirma=5;IdUser=12;Admin=1". Keys are matched ignoring case and
        /// unknown keys are skipped; Admin is true for "1" or "true".
        /// </summary>
        public void GetData(string line)
        {
            foreach (string s in line.Split(';'))
            {
                int i = s.IndexOf('=');
                if (i < 0) continue;
                string key = s.Substring(0, i).Trim();
                string val = s.Substring(i + 1).Trim();
                if (string.Compare(key, "IdFirma", true) == 0)
                    IdFirma = Convert.ToInt32(val);
                else if (string.Compare(key, "IdUser", true) == 0)
                    IdUser = Convert.ToInt32(val);
                else if (string.Compare(key, "Admin", true) == 0)
                    Admin = (val == "1" || string.Compare(val, "true", true) == 0);
            }
        }
    }
}
