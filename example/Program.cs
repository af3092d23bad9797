/*
 * Sample host that sets up the ActivationManager singleton from the command line and prints the
 * licences it finds under REPOSITORY/SOURCE. When a fourth argument is given, it builds one
 * ActivationInfos per licence folder and passes them to Activate together with that key. A failed
 * activation is printed instead of ending the run, so the activated licences and the features that
 * SupportedFeatureService reports are always listed afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Ixdalin.Licensing.FeatureSupportInterface;
using Ixdalin.Licensing.LicenseBundleProperties;
using Ixdalin.Licensing.Server;

/// <summary>
/// Does a host's part: points the activation manager at a repository, lists the licences
/// there, activates them with an optional key and prints what is then licensed.
/// Usage: Example.exe REPOSITORY SOURCE TAG [KEY]
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length < 3)
        {
            Console.Error.WriteLine("usage: Example.exe REPOSITORY SOURCE TAG [KEY]");
            // Exit code 2 marks wrong usage; every other path returns 0, even after a failed
            // activation.
            return 2;
        }

        // All three settings must be set before AvailableLicenses is read, because the manager
        // throws when the repository path, source or tag is missing.
        var manager = ActivationManager.Instance;
        manager.RepositoryPath = args[0];
        manager.LicenseSource = args[1];
        manager.ApplicationTag = args[2];

        var available = manager.AvailableLicenses;
        Print("available licences", available);

        if (args.Length > 3)
        {
            var infos = new List<ActivationInfos>();
            // Each subfolder of REPOSITORY/SOURCE becomes one entry, and its folder name is used
            // as the licence ID.
            foreach (var folder in Directory.GetDirectories(Path.Combine(args[0], args[1])))
            {
                var id = Path.GetFileName(folder);
                // A folder with no matching entry in the available list gets type ltUNDEF instead
                // of causing a failure.
                var status = available.Find(s => s.ID == id);
                infos.Add(new ActivationInfos
                {
                    ID = id,
                    Type = status == null ? LicenseType.ltUNDEF : status.licenseType,
                    Location = folder,
                    Factor = 1
                });
            }

            try
            {
                manager.Activate(args[3], infos);
                Console.WriteLine("activated");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        Print("activated licences", manager.PendingValidateActivatedLicenses);
        Console.WriteLine("licensed features:");
        foreach (LicensedFeature feature in SupportedFeatureService.Instance.GetLicensedFeatures())
            Console.WriteLine("  {0} = {1}", feature.FeatureName, feature.FeatureValue);
        return 0;
    }

    private static void Print(string title, List<LicenseStatus> licenses)
    {
        Console.WriteLine(title + ":");
        foreach (var license in licenses)
            Console.WriteLine("  {0} '{1}' {2} status {3} until {4:d}", license.ID, license.licenseName,
                license.licenseType, license.licStatus, license.expiryDate);
    }
}
