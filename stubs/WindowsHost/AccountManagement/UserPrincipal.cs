// Stand-in for System.DirectoryServices.AccountManagement (absent from Mono): the current user's
// account, looked up in the machine description's Win32_UserAccount instances (wmi/root.cimv2.json)
// by Environment.UserName; DisplayName is that account's FullName.
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using WindowsHost;

namespace System.DirectoryServices.AccountManagement
{
    public partial class UserPrincipal
    {
        JObject account;

        public static UserPrincipal Current => new UserPrincipal
        {
            account = (MachineData.Instances(MachineData.Load("root\\cimv2"), "Win32_UserAccount") ?? new JArray()).OfType<JObject>()
                .FirstOrDefault(a => Environment.UserName.Equals((string)MachineData.Property(a, "Name"), StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("No principal matching the current user was found.")
        };

        public string DisplayName => (string)MachineData.Property(account, "FullName");
    }
}
