/*
 * Checks two rules of the desktop assembly, reached through the desktop alias: the update feed
 * override is honoured only while a desktop test folder is set and only for a loopback address,
 * and the access client refuses an envelope whose signature is not the service's, and a null
 * envelope.
 */
extern alias desktop;
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using Xunit;
using Access = desktop::AccessClient;
using Protocol = desktop::UpdateProtocol;

// Rules under the window's update and access jobs.
public class DesktopRulesTests {
    [Fact]
    public void The_test_feed_is_taken_only_in_a_check_run_and_only_on_loopback() {
        try {
            Environment.SetEnvironmentVariable("STEP_CAM_UPDATE_TEST_FEED", "http://127.0.0.1:9/stable.json");
            // Without STEP_CAM_DESKTOP_TEST_DIR the override is ignored and the built-in feed host
            // stays.
            Assert.Equal("updates.example", Protocol.Feed().Host);
            Environment.SetEnvironmentVariable("STEP_CAM_DESKTOP_TEST_DIR", Support.TempDirectory());
            Assert.Equal("http://127.0.0.1:9/stable.json", Protocol.Feed().ToString());
            Environment.SetEnvironmentVariable("STEP_CAM_UPDATE_TEST_FEED", "http://updates.example/stable.json");
            Assert.Throws<InvalidDataException>(() => Protocol.Feed());
        } finally {
            // Both variables are process-wide, so they are cleared even when an assertion fails.
            Environment.SetEnvironmentVariable("STEP_CAM_UPDATE_TEST_FEED", null);
            Environment.SetEnvironmentVariable("STEP_CAM_DESKTOP_TEST_DIR", null);
        }
    }

    [Fact]
    public void An_access_certificate_without_the_service_signature_is_refused() {
        string envelope = new JavaScriptSerializer().Serialize(new Dictionary<string, string> {
            { "payload", Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("{\"decision\":\"licensed\"}")) },
            { "signature", Convert.ToBase64String(new byte[256]) }
        });
        using (var access = new Access(Support.TempDirectory())) {
            // Both the unsigned envelope and null are refused with InvalidDataException.
            Assert.Throws<InvalidDataException>(() => access.Verify(envelope, new string('a', 64), 1, null));
            Assert.Throws<InvalidDataException>(() => access.Verify(null, new string('a', 64), 1, null));
        }
    }
}
