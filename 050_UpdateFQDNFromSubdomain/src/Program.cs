using System;

namespace Update__FQDN_From_Subdomain
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                // Load returns null when the registry read throws, and then Length throws below;
                // the catch turns that into exit code 1.
                string subdomain = Settings.Load("Subdomain");

                // A subdomain that is empty or already contains "reportsrv" is left alone, so the
                // report address is not overwritten.
                if (subdomain.Length > 0 && !subdomain.Contains("reportsrv"))
                {
                    if (!Settings.Update("ReportAddress", subdomain + ".service-provider.example"))
                    {
                        throw new Exception();
                    }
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
