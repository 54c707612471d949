/*
 * Manages a local Windows service: it detects the service through its registered image path, reads
 * the service's HTTP port from an INI file under the common application data folder, and talks to
 * the service over localhost. Every network helper resolves the port the same way and falls back
 * to DefaultPort when the config is missing, unreadable or has no usable entry. These helpers turn
 * failures into null or a silent return. Installation always runs removal first: DoRemoveService
 * stops the service and runs the resolved executable with -uninstall. DoInstallService then copies
 * the new executable to the target, runs it with -install and starts the service.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using ZalroTra.GuiTest.Util;
using Newtonsoft.Json.Linq;

namespace ZalroTra.GuiTest.Model.Machine
{
    static class ElvaRioLicService
    {
		private const bool DebugCommands = false;
		/// <summary>
		/// One name serves three purposes: the ServiceController lookups, the image path query and
		/// the config folder and file name.
		/// </summary>
		public const string ServiceName = "ElvaRioLicSvc";
        /// <summary>
        /// Used whenever GetServicePortFromConfig returns null.
        /// </summary>
        public const int DefaultPort = 55567;

        internal static bool IsInstalled()
        {
            // A null image path means the service is not registered; whether the file at that path
            // exists is not checked.
            var ip = MachineInfo.Instance.GetServiceImagePath(ServiceName);
            return ip != null;
        }
        internal static string GetConfigFileName()
        {
            string appdata = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // The result has the form
            // <CommonApplicationData>\Fine\ElvaRioLicSvc\ElvaRioLicSvc.ini.
            string filename = Path.Combine(appdata, "Fine", ServiceName, "ElvaRioLicSvc.ini");
            return filename;
        }


        /// <summary>
        /// Only keys inside the [http_port] section count. A parseable activenumber= returns at
        /// once, while number= is remembered with the last one winning. The remembered value is
        /// returned at the next section header or at end of file, and any exception, such as a
        /// missing file, gives null. Example: "[http_port]", "number=8080", "activenumber=abc"
        /// gives 8080, but adding "activenumber=9000" gives 9000.
        /// </summary>
        internal static int? GetServicePortFromConfig()
        {
            int? port = null;
            try
            {
                var lines = File.ReadAllLines(GetConfigFileName());
                bool inHTTP = false;
                foreach (var au in lines)
                {
                    var line =au.Trim();
                    if (string.IsNullOrEmpty(line))
                        continue;

                    if (line.StartsWith("[", StringComparison.Ordinal))
                    {
                        if (inHTTP) //je to druha sekce http -> nejspis dojime na EOF, nebo jen neni naplneno
                            return port;
                        // The header is matched by prefix and without regard to case, so
                        // "[HTTP_PORT]" also enters the section.
                        inHTTP = line.StartsWith("[http_port]", StringComparison.OrdinalIgnoreCase);
                        continue;
                    }
                    if (!inHTTP)
                        continue;

                    // The key must be followed directly by '='; "activenumber = 9000" matches
                    // neither key. An activenumber that fails to parse falls through and is not
                    // taken as number=.
                    if (line.StartsWith("activenumber=", StringComparison.OrdinalIgnoreCase))
                    {
                        var pst = line.Substring(line.IndexOf('=') + 1).Trim();

                        if (int.TryParse(pst, out int pnm))
                            return pnm;
                    }

                    if (line.StartsWith("number=", StringComparison.OrdinalIgnoreCase))
                    {
                        var pst = line.Substring(line.IndexOf('=') + 1).Trim();
                        if (int.TryParse(pst, out int pn))
                            port = pn;
                    }
                }
                return port;
            }
            catch
            {
                return null;
            }

        }

        /// <summary>
        /// Expects a JSON object with a string "version" property; a missing property yields null.
        /// Malformed or non-object JSON throws, and each caller's catch turns that into null.
        /// </summary>
        private static string ParseVersionFromApi(string result)
        {
            JObject o = JObject.Parse(result);
            if (o == null)
                return null;

            return o.Value<string>("version");


        }

        internal static string GetServiceClientUrl()
        {
            int port = GetServicePortFromConfig() ?? DefaultPort;
            var u = $"http://localhost:{port}/";
            return u;
        }

        /// <summary>
        /// POSTs an empty body to /api/uploadstats, passing auth unchanged as the Authorization
        /// header value. The response body is read and discarded, and all errors are swallowed, so
        /// the caller cannot tell whether the upload happened. An empty auth sends nothing.
        /// </summary>
        internal static async Task SendUsageStatistics(string auth,int timeoutms=5000)
        {
            if (string.IsNullOrEmpty(auth))
                return;

            int port = GetServicePortFromConfig() ?? DefaultPort;
            string url = $"http://localhost:{port}/api/uploadstats";

            try
            {
               
                var wr = WebRequest.Create(url) as HttpWebRequest;
                wr.Method = "POST";
                // Disabling Expect: 100-continue sends the bodiless POST in one round trip instead
                // of waiting for an interim response.
                wr.ServicePoint.Expect100Continue = false;
                wr.Timeout = timeoutms;
                wr.ReadWriteTimeout = timeoutms;

                if (!string.IsNullOrEmpty(auth))
                {
                    wr.Headers.Set("Authorization", auth);
                }
                // A zero Content-Length lets the POST go out without opening a request stream.
                wr.ContentLength = 0;
                using (HttpWebResponse response = (HttpWebResponse)await wr.GetResponseAsync())
                {                    
                    // The body is read to the end before the response is disposed.
                    StreamReader respreader = new StreamReader(response.GetResponseStream());                    
                    string objText = await respreader.ReadToEndAsync();
                }

            }
            catch (Exception)
            {
                //ignore
            }
        }

        /// <summary>
        /// A GET on /api. A timeout, refused connection, non-success status or bad JSON all return
        /// null, so null means "not reachable or no version".
        /// </summary>
        internal static async Task<string> GetApiServiceVersion(int timeoutms=1000)
        {
            int port = GetServicePortFromConfig() ?? DefaultPort;
            string url = $"http://localhost:{port}/api";
            using (var client = new HttpClient())
            {
                // The timeout covers the whole request; expiry surfaces as TaskCanceledException
                // and is caught below.
                client.Timeout = TimeSpan.FromMilliseconds(timeoutms);
                try
                {
                    string result = await client.GetStringAsync(url);
                    return ParseVersionFromApi(result);

                }
                catch
                {
                    return null;
                }

            }
        }

       /// <summary>
       /// Blocking variant: Wait rethrows failures wrapped in AggregateException, which the same
       /// catch turns into null.
       /// </summary>
       internal static string  GetApiServiceVersionSync(int timeoutms = 1000)
        {
            int port = GetServicePortFromConfig() ?? DefaultPort;
            string url = $"http://localhost:{port}/api";
            using (var client = new HttpClient())
            {
                client.Timeout = TimeSpan.FromMilliseconds(timeoutms);
                try
                {
                   var r= client.GetStringAsync(url);
                    r.Wait();
                    string result = r.Result;
                    return ParseVersionFromApi(result);

                }
                catch
                {
                    return null;
                }
                
            }
        }


        /// <summary>
        /// Stops the service and runs -uninstall on its executable
        /// </summary>
        /// <param name="sourceFile">Source file</param>
        /// <param name="targetFile">Target file</param>
        /// <returns>negative in case of error, 1 on OK</returns>
        internal static int DoRemoveService(string sourceFile, string targetFile)
        {
            // The same two-minute limit applies both to waiting for the stop and to waiting for
            // the uninstaller.
            TimeSpan timeout = new TimeSpan(0, 2, 0);
			//1. stop service
			bool uninstallRequired = false;
			bool isUninNeeded = false;
			ServiceControllerStatus status = ServiceControllerStatus.Stopped;
			try
			{
				// Constructing the controller does not touch the service; reading Status throws
				// when it is not installed, which jumps to the outer catch and returns -5.
				using var serviceController = new ServiceController(ServiceName);
				status = serviceController.Status; //Service exists?
				uninstallRequired = true;
				// Stop is attempted unless the service is already stopped or stopping; a failed stop
				// is ignored.
				if (status != ServiceControllerStatus.Stopped && status != ServiceControllerStatus.StopPending)
					try
					{
						//Stop service
						isUninNeeded = true;
						// A stop that fails or does not reach Stopped within the timeout is
						// swallowed, and uninstall is attempted anyway.
						serviceController.Stop();
						serviceController.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
						isUninNeeded = false;
					}
					catch
					{
					}

				// A fixed one-second pause follows whether or not a stop was issued.
				Thread.Sleep(1000);

				//2. try to uninstall
				string path = MachineInfo.Instance.GetServiceImagePath(serviceController.ServiceName).Trim();

				//convert path to exe
				if (!string.IsNullOrEmpty(path))
				{
					int start = 0;
					// The image path may be quoted and may carry arguments. A null path throws on
					// Trim and ends in the outer catch.
					int endq = path.IndexOf('"', 1);
					if (path[0] == '"' && endq > 0)
					{ //not sure wheter real world has file as "c:\path to file.."
						// Takes the text between the first pair of quotes, for example
						// "\"C:\Svc\a.exe\" -run" gives C:\Svc\a.exe, and expands environment
						// variables only if the raw text is not an existing file.
						string path2 = path.Substring(1, endq - 1);
						if (File.Exists(path2))
							path = path2;
						else
						{
							path2 = Environment.ExpandEnvironmentVariables(path2);
							if (File.Exists(path2))
								path = path2;

						}
					}
					else
					{
						// For unquoted paths, prefixes ending at each space are tried in turn. For
						// "C:\Program Files\Svc\s.exe -k" the code tries "C:\Program" and then
						// "C:\Program Files\Svc\s.exe". Prefixes containing % are also tried after
						// expansion.
						while (start < path.Length)
						{
							int epos = path.IndexOf(' ', start);
							if (epos == -1)
								epos = path.Length;

							string fnam = path.Substring(0, epos);
							if (File.Exists(fnam))
							{
								path = fnam;
								break;
							}

							if (fnam.Contains("%"))
							{
								fnam = Environment.ExpandEnvironmentVariables(fnam);
								if (File.Exists(fnam))
								{
									path = fnam;
									break;
								}
							}
							start = epos + 1;

						}
					}
				}

				// If no existing file was resolved, the code uses targetFile if it exists and
				// otherwise sourceFile; sourceFile's existence is not checked.
				if (string.IsNullOrEmpty(path) || !File.Exists(path))
				{
					if (File.Exists(targetFile))
						path = targetFile;
					else
						path = sourceFile;

				}

				try
				{
					{
						using (Process proc = new Process())
						{
							bool timedout = false;

							proc.StartInfo.FileName = path;
							proc.StartInfo.Arguments = "-uninstall";
							proc.StartInfo.CreateNoWindow = true;
							proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
							proc.Start();
							// Any exit within the timeout counts as success and returns 1; the
							// exit code is not examined, and the file is not deleted on this path.
							if (proc.WaitForExit((int)timeout.TotalMilliseconds))
							{
								uninstallRequired = false;
								return 1;

							}
						}

						// Reached only when the uninstaller did not exit in time; the process is
						// left running, its executable is deleted, and the result falls through to
						// -5.
						Thread.Sleep(1000);
						var inf = new FileInfo(path);
						if (inf.Exists)
						{
							FileUtil.DeleteRealSafe(inf);
						}
					}
				}
				catch { }
			}
			catch
			{
			} //service not installed

			// -5 covers every outcome except an uninstaller that exited in time, including a
			// service that was never installed.
			return -5;
		}

        /// <summary>
        /// Takes source file, installs it on tarhet fole and runs -install
        /// </summary>
        /// <param name="sourceFile">Source file</param>
        /// <param name="targetFile">Target file</param>
        /// <returns>negative in case of error, 1 on OK</returns>
        internal static int DoInstallService(string sourceFile, string targetFile)
        {
            TimeSpan timeout = new TimeSpan(0, 2, 0);
            // 1,2,3. Try to remove service/file
            DoRemoveService(sourceFile, targetFile);

			//3. copy
			Directory.CreateDirectory(Path.GetDirectoryName(targetFile));

			// The result of DoRemoveService is ignored, so a first-time install proceeds past -5.
			// Exceptions from creating the directory or copying the file (overwrite allowed) are
			// not caught and reach the caller.
			File.Copy(sourceFile, targetFile, true);


            //4 install
            try
            {
                {
                    using (var proc = new Process())
                    {
                        bool timedout = false;

                        proc.StartInfo.FileName = targetFile;
                        proc.StartInfo.Arguments = "-install";

                        proc.StartInfo.CreateNoWindow = true;
                        proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        proc.Start();
                        // Neither a timeout nor the exit code of -install changes the outcome;
                        // only an exception, such as failing to start the process, gives -10.
                        if (proc.WaitForExit((int)timeout.TotalMilliseconds))
                        {
                        }
                    }
                }
            }
            catch (Exception)
            {
                return -10;
            }

            //start service
            try
            {
                // 1 means Start was requested, not that the service reached Running; a missing or
                // unstartable service gives -15.
                using (var service = new ServiceController(ServiceName))
                    service.Start();


                return 1;
            }
            catch (Exception)
            {
                return -15;
            }

        }
    }
}
