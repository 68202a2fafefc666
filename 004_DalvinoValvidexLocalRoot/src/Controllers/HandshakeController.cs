/*
 * Registers child processes and gives browsers the name of a reachable child. Registration applies
 * three checks in order: the executable path must lie under a known install directory and carry an
 * expected file name, on Windows its signing certificates must match the root executable's, and
 * the pid must pass RunsAndListens for that path and port. Only then is the child added to
 * OnlineChilds. Browser takes a child token and probes it through the base class, dropping
 * unreachable tokens and trying the next.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;
using Dalvino.Valvidex.Core.Utils;
using Dalvino.Valvidex.Local.Core;
using Dalvino.Valvidex.Local.Root.Helpers;
using System.Runtime.InteropServices;
using System.IO;

namespace Dalvino.Valvidex.Local.Root.Controllers
{
    [Route("Handshake")]
    public class HandshakeController : BaseController
    {
        [EnableCors("LocalSignCorsPolicy")]
        [HttpGet("Browser")]
        public IActionResult Browser()
        {
            var res = _getOnlineChildWithCheck();
            _logger.Trace("Success Handshake/Browser: " + res);
            return Ok(res);
        }

        private string _getOnlineChildWithCheck()
        {
            var childName = OnlineChilds.GetChildToken();

            if (string.IsNullOrEmpty(childName))
            {
                throw new Exception("No more childs left");
            }

            // A null client means the socket-error retries ran out, so the token is removed and
            // the search recurses until a child answers or no tokens remain, which throws above.
            if (GetClientWithAvailabilityCheck(childName, true) == null)
            {
                OnlineChilds.RemoveChildTokenIfExists(childName);
                return _getOnlineChildWithCheck();
            }

            return childName;
        }

        [HttpGet("Child")]
        public IActionResult Child(string name, int port, string path, int pid)
        {
            if (!ValidateChildPath(path, AppDomain.CurrentDomain.BaseDirectory))
            {
                _logger.Error($"Handshake/Child. Bad path. Child name: {name}, port: {port}, path: {path}, pid: {pid}");
                return this.BadRequest("Path is invalid");
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // The child file is compared with the root's own executable, whose path is built
                // from the base directory, the friendly name and .exe.
                var isCorrectCertificate = X509Extensions.CheckIfSignedFileCertificatesMatch(AppDomain.CurrentDomain.BaseDirectory + AppDomain.CurrentDomain.FriendlyName + ".exe", path);
                if (!isCorrectCertificate.Item1)
                {
                    // Item2 is logged only when it is non-null, and otherwise the rejection is not
                    // logged.
                    if (isCorrectCertificate.Item2 != null)
                    {
                        _logger.Error($"Handshake/Child. CheckIfSignedFileCertificatesMatch failed. Error: {isCorrectCertificate.Item2}, name: {name}, port: {port}, path: {path}, pid: {pid}");
                    }
					return this.BadRequest("Path is invalid");
                }
            }

            if (!pid.RunsAndListens(path, port))
            {
                _logger.Error($"Handshake/Child. Bad process. Child name: {name}, port: {port}, path: {path}, pid: {pid}");
                return this.BadRequest("Process is invalid");
            }

            OnlineChilds.Add(name, port, path, pid);
            _logger.Trace($"Success Handshake/Child named:{name}, running on port: {port}, path:{path}");
            return Ok($"Hello child {name} running on port: {port}");
        }

        private static bool ValidateChildPath(string childExePath, string rootExeDir)
        {
            _logger.Trace("Handshake.ValidateChildPath, childExePath: " + childExePath + ", rootExeDir: " + rootExeDir);

            // Names are tried in order, and the first one found among the root directory's path
            // segments decides the result, so later names are never tried.
            var rootDirNames = new[] { "Prirefen (64 bit)", "Prirefen (32 bit)", "Prirefen" };

            foreach (var rootDirName in rootDirNames)
            {
                var rootPath = GetPathUpToDirectory(rootDirName, rootExeDir);
                if (rootPath != null)
                {
                    // The full child path must start with that directory plus a separator, so a
                    // sibling directory that shares the prefix does not match.
                    if (!Path.GetFullPath(childExePath).StartsWith(rootPath + Path.DirectorySeparatorChar))
                    {
                        return false;
                    }
                    var childExeNames = new[] { "Dalvino.Valvidex.Local.Child.exe", "Dalvino.Valvidex.Local.Child", "Prirefen.Signer" };
                    // The file name test runs on the path as given and only checks its suffix.
                    return childExeNames.Any(name => childExePath.EndsWith(name));
                }
            }
            
            return false;
        }

        private static string GetPathUpToDirectory(string dirName, string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentException(nameof(path));
            }

            // Scanning starts after the drive or root prefix, and a relative path has an empty
            // root, so scanning starts at 0.
            int nameStart = Path.GetPathRoot(path)?.Length ?? 0;

            while (nameStart < path.Length)
            {
                int nameEnd = path.IndexOfAny(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, nameStart);
                if (nameEnd == -1) nameEnd = path.Length;

                // Segments compare case-insensitively, for example path C:\Apps\X\bin with dirName
                // x skips root C:\, rejects Apps, matches X and returns C:\Apps\X without a
                // trailing separator.
                if (path.AsSpan(nameStart, nameEnd - nameStart).Equals(dirName, StringComparison.OrdinalIgnoreCase))
                {
                    return path.Substring(0, nameEnd);
                }

                // Skips the separator, and a trailing separator pushes nameStart to the end, which
                // ends the loop.
                nameStart = nameEnd + 1;
            }

            // Could not find original directory
            return null;
        }
    }
}
