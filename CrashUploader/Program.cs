/*
 * Uploads recent crash dump files from the local CrashDumps folder as gzip-compressed multipart
 * posts, while a launch crash checker runs for the process id given as the first argument. Main
 * returns early if the folder is missing, no argument is given, or the opt-in flag is off.
 * Otherwise it stores the device id and OS, computes the cutoff date from the check file, and
 * overwrites that file with the current time. It then blocks until both the checker and all
 * uploads finish. The static fields must be filled before handleMiniDumps starts, because
 * uploadMiniDump reads them.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Puffin.CS;

namespace CrashUploader
{
    class Program
    {
        static string dirPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CrashDumps");
        /// <summary>
        /// Holds the time of the previous run: getFromDate reads it and setCheckDate overwrites it.
        /// </summary>
        static string checkPath = System.IO.Path.Combine(dirPath, "PuffinLastCrashCheck");
        static string deviceId;
        static string os;
        static DateTime fromDate;

        static void Main(string[] args)
        {
            if (!Directory.Exists(dirPath))
            {
                return;
            }
            if (args.Length < 1)
            {
                return;
            }
            if (!AppCommonDefines.IsOptInImprovePuffin)
            {
                return;
            }
            deviceId = AppCommonDefines.DeviceId;
            os = getOS();
            // The cutoff must be read before setCheckDate rewrites the file, or it would become
            // the current time.
            fromDate = getFromDate();
            setCheckDate();

            // A non-numeric argument throws here, after the check file has already been rewritten.
            int puffinPid = Convert.ToInt32(args[0]);
            Task launchCheckerTask = new LaunchCrashChecker().StartToCheck(puffinPid);
            Task dumpUploaderTask = handleMiniDumps();
            // Blocking on this wrapper keeps the process alive until both tasks end, and any
            // exception from either task is swallowed.
            Task.Run(async () => {
                try
                {
                    await Task.WhenAll(launchCheckerTask, dumpUploaderTask);
                }
                catch (Exception)
                {
                }
            }).GetAwaiter().GetResult();
        }

        private static string getOS()
        {
            return Environment.OSVersion.ToString();
        }

        private static DateTime getFromDate()
        {
            // The cutoff is never more than seven days back: a stored time three days ago is used
            // as is, while one thirty days ago or an unparsable file gives today minus seven days.
            DateTime defaultDate = DateTime.Today.AddDays(-7);
            if (!File.Exists(checkPath))
            {
                return defaultDate;
            }
            try
            {
                DateTime lastDate = DateTime.Parse(File.ReadAllText(checkPath));
                return DateTime.Compare(lastDate, defaultDate) > 0 ? lastDate : defaultDate;
            }
            catch
            {
                return defaultDate;
            }
        }

        private static void setCheckDate()
        {
            try
            {
                // This sortable format is what DateTime.Parse in getFromDate reads back; write
                // errors are ignored.
                File.WriteAllText(checkPath, DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"));
            }
            catch
            {
            }
        }

        private static async Task uploadMiniDump(string dumpPath)
        {
            // The .gz file sits beside the dump and is deleted only after the post returns;
            // handleMiniDumps removes any leftover on a later run.
            string gzipPath = dumpPath + ".gz";
            using (FileStream outputStream = File.Create(gzipPath))
            using (GZipStream gzip = new GZipStream(outputStream, CompressionMode.Compress))
            {
                var dumpContent = File.ReadAllBytes(dumpPath);
                gzip.Write(dumpContent, 0, dumpContent.Length);
            }
            using (var client = new HttpClient())
            using (var content = new MultipartFormDataContent())
            {
                DateTime utcNow = DateTime.Now.ToUniversalTime();
                DateTime epoch = new DateTime(1970, 1, 1);
                var dumpBytes = File.ReadAllBytes(gzipPath);
                // Seconds since 1970 of the dump's last write, truncated to int.
                int lastWriteTime = (int)File.GetLastWriteTimeUtc(dumpPath).Subtract(epoch).TotalSeconds;
                // Example: 1000 compressed bytes and time 1000000 give 1001000 % 2015 = 1560, plus
                // 601 = 2161, plus the seconds from 1970 to the first of the current UTC month.
                int uploadKey = (dumpBytes.Length + lastWriteTime) % 2015 + 601 +
                                (int)(new DateTime(utcNow.Year, utcNow.Month, 1).Subtract(epoch).TotalSeconds);

                content.Add(new StringContent(os), "os");
                content.Add(new StringContent(lastWriteTime.ToString()), "time");
                content.Add(new StringContent(deviceId), "user");
                content.Add(new StringContent(uploadKey.ToString()), "key");
                var dumpContent = new ByteArrayContent(dumpBytes);
                var headers = dumpContent.Headers;
                headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
                {
                    Name = "\"file\"",
                    FileName = "\"mini.dmp.gz\""
                };
                headers.ContentType = new MediaTypeHeaderValue("application/x-gzip");
                content.Add(dumpContent);

                // The response status is not checked; the original dump file is left in place.
                await client.PostAsync(ConfigurationManager.AppSettings["uploadMiniDumpUrl"], content);
                File.Delete(gzipPath);
            }
        }

        private static Task handleMiniDumps()
        {
            List<Task> taskList = new List<Task>();
            var files = Directory.GetFiles(dirPath);
            foreach (var dumpPath in files)
            {
                string fileName = Path.GetFileName(dumpPath);
                // Only names with this exact prefix are handled; other files are ignored.
                if (!fileName.StartsWith("Puffin.exe", StringComparison.Ordinal))
                {
                    continue;
                }
                if (Path.GetExtension(fileName) == ".gz")
                {
                    // Delete for the residual .gz file in case of some error caused.
                    File.Delete(dumpPath);
                    continue;
                }
                // Only dumps written strictly after the cutoff are uploaded; both times are local.
                if (DateTime.Compare(File.GetLastWriteTime(dumpPath), fromDate) > 0)
                {
                    taskList.Add(uploadMiniDump(dumpPath));
                }
            }
            // With no qualifying dumps, WhenAll over the empty array completes at once.
            return Task.WhenAll(taskList.ToArray());
        }
    }
}
