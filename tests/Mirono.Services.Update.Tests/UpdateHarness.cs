/*
 * Provides two helpers for the update tests. Installer writes a program file whose version
 * resource carries a product name and a file version. UpdateServer answers HTTP on a fixed local
 * port from a background thread. A test builds an installer, then either places it in a folder or
 * hands its bytes to UpdateServer.Installer, and sets Manifest before the service asks for it.
 * Each request reads the server's properties when it is served. Posts to waveupdate.php get the
 * installer bytes and status, and every other path gets the manifest.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using System.Threading;

namespace Mirono.Services.Update.Tests
{
    /// <summary>
    /// An installer as the update code sees one: a program file named setup.exe whose version resource
    /// names the product and its file version.
    /// </summary>
    internal static class Installer
    {
        /// <summary>
        /// Writes the file into the folder, creating the folder first, and returns the file's full
        /// path. DefineVersionInfoResource without arguments builds the version resource from the
        /// assembly's own attributes, so the product and file version come from the two attributes
        /// set just before. The module file name must be setup.exe for Save to write that file.
        /// </summary>
        public static string Write(string folder, string product, Version version)
        {
            Directory.CreateDirectory(folder);
            var builder = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("setup"), AssemblyBuilderAccess.Save, folder);
            builder.SetCustomAttribute(Attribute(typeof(AssemblyProductAttribute), product));
            builder.SetCustomAttribute(Attribute(typeof(AssemblyFileVersionAttribute), version.ToString()));
            builder.DefineVersionInfoResource();
            builder.DefineDynamicModule("setup", "setup.exe");
            builder.Save("setup.exe");
            return Path.Combine(folder, "setup.exe");
        }

        /// <summary>
        /// Both attribute types used here have a constructor taking one string, which is looked up
        /// and given the value.
        /// </summary>
        private static CustomAttributeBuilder Attribute(Type type, string value) =>
            new CustomAttributeBuilder(type.GetConstructor(new[] { typeof(string) }), new object[] { value });
    }

    /// <summary>
    /// The maker's update server at the address of the tests' configuration: waveupdates.xml is the
    /// manifest of the latest versions, waveupdate.php answers a posted request with the installer.
    /// </summary>
    internal sealed class UpdateServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public string Manifest { get; set; }
        public byte[] Installer { get; set; }
        /// <summary>
        /// Defaults to 200; setting 500 makes the download of the installer fail.
        /// </summary>
        public int InstallerStatus { get; set; } = 200;
        /// <summary>
        /// Holds the body of the last post to waveupdate.php, and stays null if the service never
        /// asked for an installer.
        /// </summary>
        public string Request { get; private set; }
        /// <summary>
        /// Set only after a manifest response has been closed, so a waiter wakes once the service
        /// has its whole manifest.
        /// </summary>
        public ManualResetEventSlim ManifestServed { get; } = new ManualResetEventSlim();

        public UpdateServer()
        {
            _listener.Prefixes.Add("http://localhost:18479/XfeUpdate/");
            _listener.Start();
            // A background thread does not keep the test process alive if the listener is never
            // closed.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // GetContext throws once Dispose has closed the listener, and the serving loop
                // ends there.
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }
                byte[] body;
                if (context.Request.Url.AbsolutePath.EndsWith("/waveupdate.php"))
                {
                    using (var reader = new StreamReader(context.Request.InputStream)) Request = reader.ReadToEnd();
                    // With no installer set, the reply is an empty body carrying the configured
                    // status.
                    body = Installer ?? new byte[0];
                    context.Response.StatusCode = InstallerStatus;
                }
                else
                {
                    // Manifest must be set before the service's first request, because encoding a
                    // null string throws.
                    body = Encoding.UTF8.GetBytes(Manifest);
                }
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
                if (!context.Request.Url.AbsolutePath.EndsWith("/waveupdate.php")) ManifestServed.Set();
            }
        }

        /// <summary>
        /// Closing the listener unblocks the pending GetContext with an exception, which ends the
        /// serving thread.
        /// </summary>
        public void Dispose() => _listener.Close();
    }
}
