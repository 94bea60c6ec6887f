/*
 * Wraps one user's database-backed settings together with the FTP and zip work the uploader needs.
 * The constructor loads the user's records and type through a DatabaseConnector, and the same
 * connector later supplies the FTP user name and password, as the first two elements of
 * getFtpCredentials, for every FTP call. Uploads go to ftpPath + "results/", then the user, then
 * testName_testId, then the file name, with both folder levels made first. ZipFile packs a
 * folder's top-level files with SharpZipLib, and UnzipFile extracts an archive into a folder named
 * after it, skipping entries that would resolve outside that folder.
 */
using System;
using System.IO;
using System.Net;
using MelmeRen;
using System.Security.Cryptography;
using ICSharpCode.SharpZipLib.Zip;

namespace TaskUploader
{
    public class UniversalTestReader
    {
        public const int BASIC_USER = 0;
        public const int LIVE_USER = 1;
        public const int SUPER_USER = 2;

        public const int TYPE_MIXED = 0;
        public const int TYPE_WATCH = 1;
        public const int TYPE_CLICK = 2;

        public const int STATUS_NEW = 0;
        public const int STATUS_READY = 1;
        public const int STATUS_READY_TO_UPLOAD = 2;
        public const int STATUS_DONE = 3;

        private string m_user;
        private int m_user_type;
        private DatabaseConnector m_dbConn = null;
        private DataRecord[] m_dbData = null;

        public string User
        {
            get { return m_user; }
        }

        public int UserType
        {
            get { return m_user_type; }
        }

        public DataRecord[] DbData
        {
            get { return m_dbData;  }
        }

        /// <summary>
        /// Reads the user's records and type once here; the connector is kept for the credential
        /// lookups made by later uploads and checks.
        /// </summary>
        public UniversalTestReader(string usr)
        {
            m_dbConn = new DatabaseConnector();
            m_user = usr;
            m_dbData = m_dbConn.getDataForUser(usr);
            m_user_type = m_dbConn.getUserType(usr);
        }

        /// <summary>
        /// Sends one FTP MakeDirectory in passive, binary mode without keep-alive, and returns true
        /// on a normal reply.
        /// </summary>
        private bool CreateFTPDirectory(string directory, string username, string pass)
        {
            FtpWebResponse response = null;
            try
            {
                //create the directory
                FtpWebRequest requestDir = (FtpWebRequest)FtpWebRequest.Create(new Uri(directory));
                requestDir.Method = WebRequestMethods.Ftp.MakeDirectory;
                requestDir.Credentials = new NetworkCredential(username, pass);
                requestDir.UsePassive = true;
                requestDir.UseBinary = true;
                requestDir.KeepAlive = false;
                response = (FtpWebResponse)requestDir.GetResponse();
                // The response stream is opened and closed only to complete the command; no data
                // from it is used.
                Stream ftpStream = response.GetResponseStream();
                ftpStream.Close();
                return true;
            }
            catch (WebException ex)
            {
                response = (FtpWebResponse)ex.Response;
                // A MakeDirectory refused with ActionNotTakenFileUnavailable is counted as
                // success, so a folder that already exists lets the upload go on. A network
                // failure brings no response.
                return (response != null && response.StatusCode == FtpStatusCode.ActionNotTakenFileUnavailable);
            }
            finally
            {
                // Closes whichever response was obtained, on success or from the exception, so the
                // FTP connection is released.
                if (response != null) response.Close();
            }
        }

        /// <summary>
        /// Makes the user and test folders, then streams the file and reports success only when the
        /// server replies ClosingData. A folder failure is logged and returns false; any exception
        /// is rethrown as a plain Exception that carries only the original message.
        /// </summary>
        public bool uploadTestFile(string test_name, int test_id, string ftpPath, string localPath)
        {
            FtpWebResponse response = null;
            try
            {
                string[] ftpCred = m_dbConn.getFtpCredentials(m_user);
                string resultsPath = ftpPath + "results/";

                FileInfo outFileInfo = new FileInfo(localPath);
                string subDir = test_name + "_" + test_id;
                string userDir = resultsPath + "/" + User;
                // The user folder is made first, so the test folder below it has a parent to be
                // made in.
                if (!CreateFTPDirectory(userDir, ftpCred[0], ftpCred[1]))
                {
                    File.AppendAllText("taskUploader_err.log", Environment.NewLine + "Can't make folder: " + userDir);
                    return false;
                }
                string subDirPath = resultsPath + "/" + User + "/" + subDir;
                if (!CreateFTPDirectory(subDirPath, ftpCred[0], ftpCred[1]))
                {
                    File.AppendAllText("taskUploader_err.log", Environment.NewLine + "Can't make folder: " + subDirPath);
                    return false;
                }

                string ftpUploadTargetFile = resultsPath + "/" + User + "/" + subDir + "/" + outFileInfo.Name;
                FtpWebRequest reqFTP = (FtpWebRequest)FtpWebRequest.Create(new Uri(ftpUploadTargetFile));
                reqFTP.Credentials = new NetworkCredential(ftpCred[0], ftpCred[1]);
                reqFTP.KeepAlive = false;
                reqFTP.Method = WebRequestMethods.Ftp.UploadFile;
                reqFTP.UseBinary = true;
                reqFTP.ContentLength = outFileInfo.Length;
                int buffLength = 2048;
                byte[] buff = new byte[buffLength];
                int contentLen;
                // Copies the file in 2048-byte chunks; Read returns 0 at end of file, which ends
                // the loop.
                using (FileStream fs = outFileInfo.OpenRead())
                using (Stream strm = reqFTP.GetRequestStream())
                {
                    contentLen = fs.Read(buff, 0, buffLength);

                    while (contentLen != 0)
                    {
                        strm.Write(buff, 0, contentLen);
                        contentLen = fs.Read(buff, 0, buffLength);
                    }
                    strm.Close();
                    fs.Close();
                }

                response = (FtpWebResponse)reqFTP.GetResponse();
                // ClosingData (226) is the FTP reply for a completed transfer; any other status is
                // logged with its description and returns false, so the caller retries.
                bool result = response.StatusCode == FtpStatusCode.ClosingData;

                if (!result) File.AppendAllText("taskUploader_err.log", Environment.NewLine + "status: [" +
                                 response.StatusCode.ToString() + "]  " +
                                 response.StatusDescription);
                return result;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            finally
            {
                if (response != null) response.Close();
            }
        }

        /// <summary>
        /// Builds the same target URL as uploadTestFile and requests the file's timestamp; any
        /// reply without an exception means present, and a WebException is logged and returns
        /// false. The credential lookup and Uri parsing run outside the try, so their exceptions
        /// reach the caller.
        /// </summary>
        public bool fileExistsOnFTP(string test_name, int test_id, string ftpPath, string localPath)
        {
            FtpWebResponse response = null;
            string[] ftpCred = m_dbConn.getFtpCredentials(m_user);
            string resultsPath = ftpPath + "results/";

            FileInfo outFileInfo = new FileInfo(localPath);
            string subDir = test_name + "_" + test_id;

            string ftpUploadTargetFile = resultsPath + "/" + User + "/" + subDir + "/" + outFileInfo.Name;
            FtpWebRequest reqFTP = (FtpWebRequest)FtpWebRequest.Create(new Uri(ftpUploadTargetFile));
            reqFTP.Credentials = new NetworkCredential(ftpCred[0], ftpCred[1]);
            reqFTP.KeepAlive = false;
            reqFTP.Method = WebRequestMethods.Ftp.GetDateTimestamp;
            reqFTP.UseBinary = true;
            try
            {
                response = (FtpWebResponse)reqFTP.GetResponse();

                return true;
            }
            catch (WebException ex)
            {
                response = (FtpWebResponse)ex.Response;
                // A network failure brings no response, only the exception's message.
                File.AppendAllText("taskUploader_err.log", Environment.NewLine + (response != null ? "status: [" +
                                 response.StatusCode.ToString() + "]  " +
                                 response.StatusDescription : ex.Message));
                return false;
            }
            finally
            {
                if (response != null) response.Close();
            }
        }

        /// <summary>
        /// Counts entries by stepping through the archive with GetNextEntry; every entry counts,
        /// folder entries included, and an archive with no entries gives 0.
        /// </summary>
        public int CheckZipFileCount(string zipFilePath)
        {
            int count = 0;
            using (ZipInputStream zipInput = new ZipInputStream(File.OpenRead(zipFilePath)))
            {
                while (zipInput.GetNextEntry() != null)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Throws for an empty path or a missing folder before anything is created. Otherwise it
        /// writes each top-level file, under its bare name, into a new archive at compression level
        /// 9, overwriting any file already at zipFilePath.
        /// </summary>
        public void ZipFile(string filePath, string zipFilePath)
        {
            if (filePath == "" || zipFilePath == "") throw new Exception("Dir error!");
            if (!Directory.Exists(filePath)) throw new Exception("Dir error!");
            try
            {
                String[] files = Directory.GetFiles(filePath);
                using (ZipOutputStream s = new ZipOutputStream(File.Create(zipFilePath)))
                {
                    s.SetLevel(9);
                    byte[] buffer = new byte[4096];
                    foreach (string file in files)
                    {
                        ZipEntry entry = new ZipEntry(Path.GetFileName(file));
                        // Entries are stamped with the time of zipping, not the source files' own
                        // times.
                        entry.DateTime = DateTime.Now;
                        s.PutNextEntry(entry);
                        using (FileStream fs = File.OpenRead(file))
                        {
                            int sourceBytes;
                            // When Read returns 0, the do-while writes one last zero-length chunk,
                            // which adds nothing to the entry.
                            do
                            {
                                sourceBytes = fs.Read(buffer, 0, buffer.Length);
                                s.Write(buffer, 0, sourceBytes);
                            } while (sourceBytes > 0);
                        }
                    }
                    // Finish writes the archive's closing directory before the stream is closed.
                    s.Finish();
                    s.Close();
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Extracts into a folder beside the archive named after it, e.g. C:\in\set.zip into
        /// C:\in\set\, keeping each entry's relative folders.
        /// </summary>
        public void UnzipFile(string zipFilePath)
        {
            if (zipFilePath == "") throw new Exception("Zip error!");

            using (ZipInputStream s = new ZipInputStream(File.OpenRead(zipFilePath)))
            {
                string directory = Path.GetDirectoryName(zipFilePath);
                string folderName = Path.GetFileNameWithoutExtension(zipFilePath);
                directory = directory + "\\" + folderName;
                Directory.CreateDirectory(directory);

                ZipEntry theEntry;
                while ((theEntry = s.GetNextEntry()) != null)
                {
                    string directoryName = Path.GetDirectoryName(theEntry.Name);
                    string fileName = Path.GetFileName(theEntry.Name);
                    string path = directory + "\\" + (directoryName.Length > 0 ? directoryName + "\\" : "") + fileName;
                    // Entries whose combined path resolves outside the target folder, such as
                    // names containing ..\, are skipped and never written.
                    if (!IsInsideDirectory(path, directory))
                        continue;
                    // create directory
                    if (directoryName.Length > 0)
                    {
                        Directory.CreateDirectory(directory + "\\" + directoryName);
                    }
                    // Folder-only entries have an empty file name, so only their folder is made;
                    // entries named Thumbs.db are skipped.
                    if (fileName != String.Empty && fileName != "Thumbs.db")
                        using (FileStream streamWriter = File.Create(path))
                        {
                            int size = 2048;
                            byte[] data = new byte[2048];
                            while (true)
                            {
                                // The zip stream's Read returns only the current entry's bytes, so
                                // 0 ends this entry and the outer loop moves to the next.
                                size = s.Read(data, 0, data.Length);
                                if (size > 0)
                                {
                                    streamWriter.Write(data, 0, size);
                                }
                                else break;
                            }
                        }
                }
            }
        }

        /// <summary>
        /// Compares fully resolved paths without regard to case, after giving the base exactly one
        /// trailing separator, so a sibling such as C:\out2 does not count as inside C:\out.
        /// </summary>
        private static bool IsInsideDirectory(string path, string baseDirectory)
        {
            string basePath = Path.GetFullPath(baseDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        public void closeDbConn()
        {
            m_dbConn.closeConnection();
        }

        /// <summary>
        /// Removes a folder and all its contents if the path is a folder; otherwise deletes it as a
        /// file.
        /// </summary>
        public void DeleteFile(string filePath)
        {
            if (Directory.Exists(filePath))
            {
                Directory.Delete(filePath, true);
            }
            else File.Delete(filePath);
        }
    }
}
