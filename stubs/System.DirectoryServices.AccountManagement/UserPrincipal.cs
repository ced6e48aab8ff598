// Stand-in for the framework's System.DirectoryServices.AccountManagement (UserPrincipal), which Mono
// does not provide. Only the member the program calls is here: the logged-in user's display name,
// taken from the full-name field of the user's line in /etc/passwd, else the plain user name.
using System;
using System.IO;

namespace System.DirectoryServices.AccountManagement
{
    public class UserPrincipal
    {
        private UserPrincipal(string displayName)
        {
            DisplayName = displayName;
        }

        public string DisplayName { get; private set; }

        public static UserPrincipal Current
        {
            get
            {
                string userName = Environment.UserName;
                return new UserPrincipal(FullName(userName) ?? userName);
            }
        }

        // A passwd line is name:password:uid:gid:gecos:home:shell; the full name is the first
        // comma-separated part of gecos.
        private static string FullName(string userName)
        {
            if (!File.Exists("/etc/passwd"))
            {
                return null;
            }
            foreach (string line in File.ReadAllLines("/etc/passwd"))
            {
                string[] fields = line.Split(':');
                if (fields.Length > 4 && fields[0] == userName)
                {
                    string fullName = fields[4].Split(',')[0].Trim();
                    return fullName.Length > 0 ? fullName : null;
                }
            }
            return null;
        }
    }
}
