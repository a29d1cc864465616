// Stand-in for the Eagle0 content server. It publishes a signed manifest of the files under
// <site>/files/ to <site>/manifests/manifest.txt, then serves everything under <site> over HTTP on
// 127.0.0.1. Usage: Cdn.exe <site folder> <port>
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Math.EC.Rfc8032;

namespace Cdn
{
    public static class Program
    {
        /// <summary>
        /// Ed25519 seed of the stand-in signing key. Its public half is the manifest_public_key in
        /// src/configuration.txt.
        /// </summary>
        private const string SigningSeedB64 = "jXc3+ACKsBdra/T0U24fzHXFHZy8cfxpBeMh9ursrdk=";

        static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("Usage: Cdn.exe <site folder> <port>");
                Environment.Exit(2);
            }
            Publish(args[0]);
            var listener = Serve(args[0], int.Parse(args[1]));
            Console.WriteLine($"Serving {Path.GetFullPath(args[0])} on {listener.Prefixes.First()}");
            Console.WriteLine("Press Ctrl+C to stop.");
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }

        /// <summary>
        /// Writes manifests/manifest.txt: "# signature=" over the UTF-8 bytes of all that follows
        /// the first '\n', the installer headers when assets/EagleInstaller.exe exists, and one
        /// "sha  path" line per file under files/.
        /// </summary>
        public static void Publish(string site)
        {
            var body = new StringBuilder();
            var installer = Path.Combine(site, "assets", "EagleInstaller.exe");
            if (File.Exists(installer))
            {
                body.Append($"# installer_version={Sha256Hex(installer)}\n");
                body.Append("# installer_url=EagleInstaller.exe\n");
            }

            var filesDir = Path.GetFullPath(Path.Combine(site, "files"));
            foreach (var file in Directory.GetFiles(filesDir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                var relative = file.Substring(filesDir.Length).TrimStart(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/');
                body.Append($"{Sha256Hex(file)}  {relative}\n");
            }

            WriteManifest(site, body.ToString());
        }

        /// <summary>
        /// Signs body with the stand-in key and writes it, after its signature line, as the
        /// published manifest.
        /// </summary>
        public static void WriteManifest(string site, string body)
        {
            var bodyBytes = Encoding.UTF8.GetBytes(body);
            var signature = new byte[Ed25519.SignatureSize];
            Ed25519.Sign(Convert.FromBase64String(SigningSeedB64), 0, bodyBytes, 0, bodyBytes.Length, signature, 0);

            Directory.CreateDirectory(Path.Combine(site, "manifests"));
            File.WriteAllText(Path.Combine(site, "manifests", "manifest.txt"),
                $"# signature={Convert.ToBase64String(signature)}\n{body}");
        }

        /// <summary>
        /// Serves each file under site at its relative path, read at every request, with 404 for a
        /// missing one, on a background thread until the listener is stopped.
        /// </summary>
        public static HttpListener Serve(string site, int port)
        {
            var root = Path.GetFullPath(site);
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            new System.Threading.Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (Exception) { return; }
                    using (var response = context.Response)
                    {
                        var path = Path.Combine(root, Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/'));
                        if (!File.Exists(path))
                        {
                            response.StatusCode = 404;
                            continue;
                        }
                        var bytes = File.ReadAllBytes(path);
                        response.ContentLength64 = bytes.Length;
                        response.OutputStream.Write(bytes, 0, bytes.Length);
                    }
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        public static string Sha256Hex(string path)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
            {
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty).ToLower();
            }
        }
    }
}
