using System;

namespace Update__FQDN_From_Subdomain
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                // Load returns null when the registry read throws, and then Contains throws below;
                // the catch turns that into exit code 1.
                string subdomain = Settings.Load("Subdomain");

                // A subdomain that already contains "reportsrv" is left alone, so the report
                // address is not overwritten.
                if (!subdomain.Contains("reportsrv"))
                {
                    Settings.Update("ReportAddress", subdomain + ".service-provider.example");
                }
            }
            catch
            {
                Console.WriteLine("Could not uipdate subdomain");
                Environment.Exit(1);
            }
        }
    }
}
