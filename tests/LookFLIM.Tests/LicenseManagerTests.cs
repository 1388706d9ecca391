using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Resources;
using System.Security.Cryptography;
using System.Threading;
using Camera;
using Licensing;
using Xunit;

namespace LookFLIM.Tests
{
    public class LicenseManagerTests
    {
        /// <summary>
        /// The key pair is made once for the class and shared by every test in it.
        /// </summary>
        private static readonly RSACryptoServiceProvider testKey = new RSACryptoServiceProvider(1024);
        private static readonly string sPrivateKey = testKey.ToXmlString(true);
        private static readonly string sPublicKey = testKey.ToXmlString(false);

        private static string Resource(string name)
        {
            // Reads a named string from the resources of the assembly that contains
            // LicenseManager.
            return new ResourceManager("Look_FLIM.Properties.Resources", typeof(LicenseManager).Assembly).GetString(name);
        }

        private static LicenseFeature Feature(LicenseIDType id, string serial, DateTime expires)
        {
            // Every test feature is for software Look@FLIM, version 1, and the
            // ImageReferenceProcessing type; only the ID kind, serial and expiry vary.
            return new LicenseFeature("Look@FLIM", "1", LicenseType.ImageReferenceProcessing, id, serial, expires);
        }

        /// <summary>
        /// A manager built with the test key pair's public half, with the feature's licence loaded.
        /// </summary>
        private static LicenseManager Licensed(LicenseFeature feature, CameraControl camera, DateTime lastCheck)
        {
            LicenseManager manager = new LicenseManager(sPublicKey, camera, lastCheck);
            // Signs the licence with the test private key and asserts that it loads, so a failure
            // shows up here rather than in the later checks.
            Assert.True(manager.LoadLicenseString(manager.CreateLicense("Example Lab", feature, sPrivateKey)));
            return manager;
        }

        [Fact]
        public void SignedLicenceLoadsAndLicensesThisPC()
        {
            // The serial is this machine's fingerprint and the expiry is 10 days ahead, so the
            // feature licenses this PC.
            LicenseManager manager = Licensed(Feature(LicenseIDType.PC, MachineFingerPrint.Value(), DateTime.Now.AddDays(10)), new CameraControl(), DateTime.MinValue);
            Assert.Equal("Example Lab", manager.CustomerName);
            Assert.Single(manager.LicenseList);
            Assert.True(manager.HasLicense(LicenseType.ImageReferenceProcessing));
            Assert.False(manager.HasLicense(LicenseType.ImageRecording));
        }

        [Fact]
        public void AlteredOrForeignlySignedLicencesDoNotLoad()
        {
            LicenseManager manager = Licensed(Feature(LicenseIDType.PC, "1111-2222-3333-4444", DateTime.Now.AddDays(10)), new CameraControl(), DateTime.MinValue);
            // Changing the serial after signing breaks the signature, so loading fails even though
            // the new serial would match this PC.
            string sAltered = manager.CreateLicense("Example Lab", Feature(LicenseIDType.PC, "1111-2222-3333-4444", DateTime.Now.AddDays(10)), sPrivateKey)
                .Replace("1111-2222-3333-4444", MachineFingerPrint.Value());
            Assert.False(manager.LoadLicenseString(sAltered));
            Assert.False(manager.LoadLicenseString("<License><Customer>Example Lab</Customer></License>"));
            Assert.False(manager.LoadLicenseString("not a licence"));
            // Failed loads leave the licence that loaded earlier in place.
            Assert.Equal("1111-2222-3333-4444", manager.LicenseList[0].serial);

            // Adds a feature for this PC inside the Signature element; it must not grant a licence
            // whether or not the load itself succeeds, so the load result is ignored.
            string sSmuggled = manager.CreateLicense("Example Lab", Feature(LicenseIDType.PC, "1111-2222-3333-4444", DateTime.Now.AddDays(10)), sPrivateKey)
                .Replace("</Signature>", "<Object><Feature software=\"Look@FLIM\" version=\"1\" type=\"ImageReferenceProcessing\" id=\"PC\" serial=\""
                    + MachineFingerPrint.Value() + "\" expires=\"2099-01-01T00:00:00\"/></Object></Signature>");
            LicenseManager smuggled = new LicenseManager(sPublicKey, new CameraControl(), DateTime.MinValue);
            smuggled.LoadLicenseString(sSmuggled);
            Assert.False(smuggled.HasLicense(LicenseType.ImageReferenceProcessing));

            LicenseManager product = new LicenseManager(Resource("PublicKey"), new CameraControl(), DateTime.MinValue);
            // A licence signed with the PrivateKeyClient resource does not verify against the
            // PublicKey resource, so it is neither loaded nor listed.
            string sRequest = product.CreateLicense("", Feature(LicenseIDType.PC, MachineFingerPrint.Value(), DateTime.Now.AddDays(10)), Resource("PrivateKeyClient"));
            Assert.False(product.LoadLicenseString(sRequest));
            Assert.Empty(product.LicenseList);
            Assert.False(product.HasLicense(LicenseType.ImageReferenceProcessing));
        }

        [Fact]
        public void ExpiredForeignOrUnconnectedFeaturesGiveNoLicence()
        {
            CameraControl camera = new CameraControl();
            // A licence that expired yesterday gives no licence.
            Assert.False(Licensed(Feature(LicenseIDType.PC, MachineFingerPrint.Value(), DateTime.Now.AddDays(-1)), camera, DateTime.MinValue)
                .HasLicense(LicenseType.ImageReferenceProcessing));

            LicenseManager otherPC = Licensed(Feature(LicenseIDType.PC, "1111-2222-3333-4444", DateTime.Now.AddDays(10)), camera, DateTime.MinValue);
            Assert.False(otherPC.HasLicense(LicenseType.ImageReferenceProcessing));
            // HasFeature only reports that a feature is listed, while HasLicense also needs the
            // serial to match this PC.
            Assert.True(otherPC.HasFeature(LicenseType.ImageReferenceProcessing));
            Assert.False(otherPC.HasFeature(LicenseType.ImageRecording));

            LicenseManager cameraLicence = Licensed(Feature(LicenseIDType.Camera, "4711", DateTime.Now.AddDays(10)), camera, DateTime.MinValue);
            Assert.False(cameraLicence.HasLicense(LicenseType.ImageReferenceProcessing));
            // A camera-bound feature with serial 4711 licenses only once a camera with that serial
            // is open.
            Assert.True(camera.OpenFirstCamera());
            Assert.True(cameraLicence.HasLicense(LicenseType.ImageReferenceProcessing));
            camera.Close();

            DateTime lastCheck = DateTime.Now.AddDays(20);
            // A last check 20 days ahead lies after the 10-day expiry, so no licence is granted,
            // and LastCheck keeps that later value instead of being moved back.
            LicenseManager clockSetBack = Licensed(Feature(LicenseIDType.PC, MachineFingerPrint.Value(), DateTime.Now.AddDays(10)), camera, lastCheck);
            Assert.False(clockSetBack.HasLicense(LicenseType.ImageReferenceProcessing));
            Assert.Equal(lastCheck, clockSetBack.LastCheck);
        }

        [Fact]
        public void NetworkTimeComesFromTheTimeServerOrFallsBack()
        {
            DateTime serverTime = new DateTime(2031, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            // Port 0 lets the system pick a free loopback port, which is passed to the manager
            // below.
            using (UdpClient server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // Answers exactly one request with a 48-byte reply whose bytes 40 to 43 carry the
                // seconds since 1900-01-01 UTC, most significant byte first, with a zero fraction.
                Thread responder = new Thread(() =>
                {
                    IPEndPoint client = null;
                    server.Receive(ref client);
                    byte[] answer = new byte[48];
                    ulong seconds = (ulong)(serverTime - new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                    for (int i = 0; i < 4; i++)
                        answer[40 + i] = (byte)(seconds >> (24 - 8 * i));
                    server.Send(answer, answer.Length, client);
                });
                responder.Start();
                // TimeServer and TimeServerPort are static, so these values stay set for any later
                // caller in the same process.
                LicenseManager.TimeServer = "127.0.0.1";
                LicenseManager.TimeServerPort = ((IPEndPoint)server.Client.LocalEndPoint).Port;
                DateTime time = LicenseManager.GetNetworkTime(out bool ok);
                // Joining the responder before the asserts makes sure it has finished sending.
                responder.Join();
                Assert.True(ok);
                // GetNetworkTime returns local time, so it is converted to UTC before the
                // comparison.
                Assert.Equal(serverTime, time.ToUniversalTime());

                server.Close();
                // With the server closed nothing answers, and ok reports the failure.
                LicenseManager.GetNetworkTime(out ok);
                Assert.False(ok);
            }
        }
    }
}
