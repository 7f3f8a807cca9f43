/*
 * Tests License against a local HTTP licence server and the per-user registry. One test checks
 * that refused activations leave no licence behind. The other checks that the free-file allowance
 * survives a reload. License keeps static state, so each test first resets it: Forget clears the
 * activation, and setting FreeUsed to zero followed by Load clears the allowance. Load is then
 * called again to read back whatever was saved.
 */
using System;
using Microsoft.Win32;
using RatownikDanych.Core;
using Xunit;

namespace RatownikDanych.Tests
{
    // Runs against the stand-in licence server (stubs/license-server.py), which tests/test.runsettings
    // names; the registry is Mono's per-user emulation.
    public class LicenseTests
    {
        [Fact]
        public void ActivatingAPastedKeyIsRefusedAndLeavesTheProgramUnlicensed()
        {
            // A loopback address means every activation request goes to the local server and never
            // leaves the machine.
            Assert.StartsWith("http://127.0.0.1:", Environment.GetEnvironmentVariable("LIFEBOAT_LICENSE_API"));
            License.Load();
            License.Forget();
            // The key is wrapped in spaces, quotes and a newline, the way a paste can arrive.
            // Getting not_found with HTTP 404 shows the request still reached the server.
            License.Result r = License.Activate("  \"LFB-1234-ABCD-8F2C\"\n");
            Assert.False(r.Ok);
            Assert.Equal("not_found", r.Code);
            Assert.Equal(404, r.Http);
            Assert.Equal(L.S("Nie znaleziono takiego klucza Lifeboat. Sprawdź, czy skopiowano cały klucz z e-maila (albo z portalu klienta) – klucz do innego programu Solbetro tu nie zadziała.", "This Lifeboat license key was not found. Check that you copied the whole key from the e-mail (or the customer portal) – a key for another Solbetro product will not work here."), License.Message(r));
            Assert.False(License.IsLicensed);
            Assert.Equal("", License.ActivationId);
            // Reloading from storage shows the refusal saved nothing.
            License.Load();
            Assert.False(License.IsLicensed);

            // an empty paste is refused before any request is made
            r = License.Activate(" \t\n'' ");
            // Whitespace plus a pair of single quotes counts as an empty key.
            Assert.Equal("empty_key", r.Code);
            Assert.Equal(0, r.Http);
        }

        [Fact]
        public void FreeAllowanceCountsDownAndIsKeptBetweenRuns()
        {
            // Passing false means no exception is thrown when FreeUsed is already absent.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Product.RegKey)) k.DeleteValue("FreeUsed", false);
            // Zeroing the in-memory count before Load means the next FreeLeft reflects only what
            // was stored.
            License.FreeUsed = 0;
            License.Load();
            Assert.Equal(License.FreeFiles, License.FreeLeft);
            License.AddFreeUsed(3);
            License.AddFreeUsed(-2);
            // Adding 3 and then -2 nets one used file, so a negative amount hands files back.
            Assert.Equal(2, License.FreeLeft);

            // a new run reads the count back from the registry
            License.FreeUsed = 0;
            License.Load();
            Assert.Equal(2, License.FreeLeft);
            // Adding 4 when only 2 are left floors FreeLeft at 0 rather than going negative.
            License.AddFreeUsed(4);
            Assert.Equal(0, License.FreeLeft);
            Assert.False(License.IsLicensed);
        }
    }
}
