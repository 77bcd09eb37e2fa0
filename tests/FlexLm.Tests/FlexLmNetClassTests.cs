/*
 * Exercises FlexLmNetClass against licence sources that cannot grant anything: a loopback
 * port@host path with no server behind it, a licence file that names a feature but fails its
 * signature, and a path taken from the THEOREM_LICENSE_FILE environment variable. Each test checks
 * that the calls answer with zero, false or null and put their explanation into the ref strings
 * instead of throwing. Setting ignoreEnvVarLicenseValue keeps a licence variable in the test
 * process from joining the searched path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FlexLm1117;
using Xunit;

public class FlexLmNetClassTests
{
    const string Server = "27000@127.0.0.1";

    [Fact]
    public void CheckoutIsRefusedAndReportsEachServerAttempt()
    {
        // Two servers joined by ':' make one licence path, so the test expects two reconnect
        // attempts.
        using (var flex = new FlexLmNetClass(Server + ":27001@localhost") { ignoreEnvVarLicenseValue = true })
        {
            var attempts = new List<string>();
            // The handler gets the feature name and the pass number, so the passes show up as
            // "XR_Experience1" and "XR_Experience2".
            flex.OnLicenseServerReconnectAttempt += (f, pass) => attempts.Add(f + pass);
            flex.OnLicenseServerReconnected += (f, pass) => attempts.Add("reconnected");
            string features = null, errors = null;
            var details = new List<FlexLmLicenseFeatureData>();
            // Zero means nothing was checked out, and details gets no entries.
            Assert.Equal(0, flex.CheckoutLicenseFeatures("XR_Experience", 19, 1, ref features, ref errors, ref details));
            Assert.StartsWith("Cannot connect to license server system.", errors);
            Assert.Contains("FlexNet Licensing error:-15,10", errors);
            Assert.Empty(details);
            Assert.Equal(new[] { "XR_Experience1", "XR_Experience2" }, attempts);
            string r1 = null, r2 = null;
            // The single-feature call takes a float version and reports through its second ref
            // string a block that names the feature.
            Assert.False(flex.CheckoutLicense("GCO_XR", 20f, ref r1, ref r2));
            Assert.Contains("Feature:       GCO_XR", r2);
        }
    }

    [Fact]
    public void LicenceFileNamingTheFeatureStillFailsItsSignature()
    {
        string file = Path.GetTempFileName();
        // The feature is listed in the file, so the features string names it, but its signature
        // does not verify and the checkout fails with error code -8.
        File.WriteAllText(file, "SERVER this_host ANY\nVENDOR theorem\nFEATURE DR_Experience theorem 20.0 permanent uncounted HOSTID=ANY SIGN=0\n");
        try
        {
            var flex = new FlexLmNetClass(file) { ignoreEnvVarLicenseValue = true };
            string features = null, errors = null;
            var details = new List<FlexLmLicenseFeatureData>();
            Assert.Equal(0, flex.CheckoutLicenseFeatures("DR_Experience", 19, 1, ref features, ref errors, ref details));
            Assert.Equal("Features in licence source: DR_Experience", features);
            Assert.Contains("error:-8,", errors);
            // A feature the file does not list fails in a different way, with "No such feature
            // exists."
            Assert.Equal(0, flex.CheckoutLicenseFeatures("DR_Device", 19, 1, ref features, ref errors, ref details));
            Assert.StartsWith("No such feature exists.", errors);
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void CheckinOfAFeatureNotHeldAnswersZero()
    {
        var flex = new FlexLmNetClass(Server);
        string features = null;
        // Checking in a feature this client never checked out answers zero and explains why in the
        // ref string.
        Assert.Equal(0, flex.CheckinLicenseFeatures("XR_Experience", 19, 1, ref features));
        Assert.Equal("Feature XR_Experience v19.0 is not checked out by this client.", features);
        Assert.False(flex.CheckinLicense("GCO_XR"));
    }

    [Fact]
    public void FeatureCountAndFeatureInfoAreRefused()
    {
        var flex = new FlexLmNetClass(Server);
        string error = null, errors = null;
        // Expiry starts at MaxValue so the test can see that a failed count leaves it untouched.
        DateTime expiry = DateTime.MaxValue;
        Assert.Equal(0, flex.GetLicenseFeatureCount("XR_Device", 20f, ref error, ref errors, ref expiry));
        Assert.Equal("Cannot connect to license server system.", error);
        Assert.Contains("License path:  " + Server, errors);
        Assert.Equal(DateTime.MaxValue, expiry);
        error = null;
        // On failure GetFeatureInfo still returns an object, but its ExpiryDate is null.
        var info = flex.GetFeatureInfo("XR_Device", 20f, ref error);
        Assert.Null(info.ExpiryDate);
        Assert.StartsWith("Cannot connect", error);
    }

    [Fact]
    public void EnvironmentLicencePathIsSearchedUnlessIgnored()
    {
        Environment.SetEnvironmentVariable("THEOREM_LICENSE_FILE", "27002@127.0.0.1");
        try
        {
            // With an empty path and caching off, the second call builds its search path again
            // after the flag changes instead of reusing the first call's.
            var flex = new FlexLmNetClass("") { useCachedLicenseServerValues = false };
            string error = null, errors = null;
            DateTime expiry = DateTime.MaxValue;
            flex.GetLicenseFeatureCount("XR_Device", 20f, ref error, ref errors, ref expiry);
            Assert.Contains("License path:  27002@127.0.0.1", errors);
            flex.ignoreEnvVarLicenseValue = true;
            flex.GetLicenseFeatureCount("XR_Device", 20f, ref error, ref errors, ref expiry);
            // With the variable ignored and the given path empty, no source is left, and the path
            // is reported as "(none)".
            Assert.StartsWith("Cannot find license file.", errors);
            Assert.Contains("License path:  (none)", errors);
        }
        finally { Environment.SetEnvironmentVariable("THEOREM_LICENSE_FILE", null); }
    }

    [Fact]
    public void HostIdAndServerVersionAreRefusedClientVersionAnswers()
    {
        var flex = new FlexLmNetClass(Server);
        string error = null;
        // The host id and the server version both need a reachable server, but the client version
        // comes from the library itself.
        Assert.Null(flex.GetCompositeHostId(ref error));
        Assert.StartsWith("Composite hostid not initialized.", error);
        error = null;
        Assert.Null(flex.GetServerFlexVersion(ref error));
        Assert.StartsWith("Cannot connect to license server system.", error);
        Assert.Equal("11.17.0", flex.GetClientFlexVersion());
        Assert.False(flex.CheckFlexNetPublisherService());
    }
}
