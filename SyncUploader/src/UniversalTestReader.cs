using Newtonsoft.Json;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.IO;
using System.Net;
using MelmeRen;

namespace SyncUploader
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

        public string User { get { return m_user; } }
        public int UserType { get { return m_user_type; } }
        public DataRecord[] DbData { get { return m_dbData; } }

        private string m_user;
        private int m_user_type;
        private DatabaseConnector m_dbConn;
        private DataRecord[] m_dbData;

        /// <summary>
        /// UniversalTestReader constructor
        /// </summary>
        /// <param name="usr">username</param>
        public UniversalTestReader(string usr)
        {
            // The user's records and type are read once here; later changes in the database are
            // not seen by DbData or UserType.
            m_dbConn = new DatabaseConnector();
            m_user = usr;
            m_dbData = m_dbConn.getDataForUser(usr);
            m_user_type = m_dbConn.getUserType(usr);
        }

        /// <summary>
        /// Checks the db to see if a test is marked as done.
        /// </summary>
        /// <param name="test_id">The test id.</param>
        /// <returns>True if the test with given id is done, false otherwise.</returns>
        public bool isTestDone(int test_id)
        {
            // Only STATUS_DONE counts; every other status, including READY_TO_UPLOAD, returns
            // false.
            return m_dbConn.getStatusForUser(m_user, test_id) == STATUS_DONE;
        }

        /// <summary>
        /// Calls uploadFile on every file in the given folder.
        /// </summary>
        /// <param name="test_name">Name of the executed test.</param>
        /// <param name="test_id">Id of the test</param>
        /// <param name="ftpPath">Path to the ftp root folder.</param>
        /// <param name="localPath">Path to the local folder containing the files to be uploaded.</param>
        /// <returns>true on success, false on error</returns>
        public bool uploadTestFolder(string test_name, int test_id, string ftpPath, string localPath)
        {
            bool retVal = true;
            string[] dirs = Directory.GetDirectories(localPath);
            foreach (string dir in dirs)
            {
                // Each subfolder is zipped next to itself as "<folder>.zip", so the zip files are
                // picked up by GetFiles below and uploaded, while the subfolders themselves are
                // not.
                ZipFile(dir, dir + ".zip");
            }

            string[] files = Directory.GetFiles(localPath);

            foreach (string file in files)
            {
                // A failed file does not stop the loop; the remaining files are still tried and
                // only the overall result turns false.
                if (!uploadTestFile(test_name, test_id, ftpPath, file))
                {
                    retVal = false;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Creates a directory on a ftp server.
        /// </summary>
        /// <param name="directory">Name of the directory to be created.</param>
        /// <param name="username">Username for the server.</param>
        /// <param name="pass">Password for the server.</param>
        /// <returns></returns>
        private bool CreateFTPDirectory(string directory, string username, string pass)
        {
            FtpWebResponse response = null;
            try
            {
                FtpWebRequest request = (FtpWebRequest)WebRequest.Create(new Uri(directory));
                request.Method = WebRequestMethods.Ftp.MakeDirectory;
                request.Credentials = new NetworkCredential(username, pass);
                request.UsePassive = true;
                request.UseBinary = true;
                request.KeepAlive = false;
                response = (FtpWebResponse)request.GetResponse(); //make sure no exception is thrown
                Stream ftpStream = response.GetResponseStream();
                ftpStream.Close();
                return true;
            }
            catch (WebException ex)
            {
                // A MakeDirectory failure with status ActionNotTakenFileUnavailable is treated as
                // success, since that is how an already existing folder is reported; any other
                // status returns false.
                response = (FtpWebResponse)ex.Response; //Folder already exists!
                // A network failure brings no response.
                return response != null && response.StatusCode == FtpStatusCode.ActionNotTakenFileUnavailable;
            }
            finally
            {
                if (response != null)
                {
                    response.Close();
                }
            }
        }

        /// <summary>
        /// Uploads one file to a ftp server.
        /// </summary>
        /// <param name="test_name">Name of the executed test.</param>
        /// <param name="test_id">Id of the test</param>
        /// <param name="ftpPath">Path to the ftp root folder.</param>
        /// <param name="localPath">Path to the local folder containing the files to be uploaded.</param>
        /// <returns></returns>
        public bool uploadTestFile(string test_name, int test_id, string ftpPath, string localPath)
        {
            FtpWebResponse response = null;
            try
            {
                String[] ftpCredentials = m_dbConn.getFtpCredentials(m_user);

                string targetDir = ftpPath + "results/";

                FileInfo fileInf = new FileInfo(localPath);
                String test_name_and_id = test_name + "_" + test_id;
                String userDir = targetDir + '/' + User;

                // Both folder levels are created on every upload because MakeDirectory is not
                // recursive; the user folder must exist before the test folder inside it can be
                // made.
                if (!CreateFTPDirectory(userDir, ftpCredentials[0], ftpCredentials[1]))
                {
                    File.AppendAllText("syncUploader_err.log", Environment.NewLine + "Can't make folder: " + userDir);
                    return false;
                }

                String userTestDir = targetDir + '/' + User + '/' + test_name_and_id;
                if (!CreateFTPDirectory(userTestDir, ftpCredentials[0], ftpCredentials[1]))
                {
                    File.AppendAllText("syncUploader_err.log", Environment.NewLine + "Can't make folder: " + userTestDir);
                    return false;
                }
                String target = targetDir + '/' + User + '/' + test_name_and_id + '/' + fileInf.Name;

                FtpWebRequest request = (FtpWebRequest)WebRequest.Create(new Uri(target));
                request.Credentials = new NetworkCredential(ftpCredentials[0], ftpCredentials[1]);
                request.KeepAlive = false;
                request.Method = WebRequestMethods.Ftp.UploadFile;
                request.UseBinary = true;
                request.ContentLength = fileInf.Length;


                int buffLength = 2048;
                byte[] buff = new byte[buffLength];

                // Opens a file to read
                using (FileStream fs = fileInf.OpenRead())
                // Stream to which is file to be written
                using (Stream strm = request.GetRequestStream())
                {
                    // Reads from file and writes to FTP stream
                    int contentLen = fs.Read(buff, 0, buffLength);
                    while (contentLen != 0)
                    {
                        strm.Write(buff, 0, contentLen);
                        contentLen = fs.Read(buff, 0, buffLength);
                    }

                    // The request stream must be closed before GetResponse, otherwise the server
                    // never sees the end of the file.
                    strm.Close();
                    fs.Close();
                }

                // Gets an FTP response and return a success or failure indicator
                response = (FtpWebResponse)request.GetResponse();
                // The upload counts as done only when the server answers ClosingData after the
                // data connection closes; every other status is logged and returns false.
                bool retVal = response.StatusCode == FtpStatusCode.ClosingData;
                if (!retVal)
                {
                    File.AppendAllText("syncUploader_err.log", Environment.NewLine + "status: [" + response.StatusCode + "]  " + response.StatusDescription);
                }
                return retVal;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            finally
            {
                if (response != null)
                {
                    response.Close();
                }
            }
        }

        /// <summary>
        /// Checks if the given file exists on the FTP server.
        /// </summary>
        /// <param name="test_name">Name of the executed test.</param>
        /// <param name="test_id">Id of the test</param>
        /// <param name="ftpPath">Path to the ftp root folder.</param>
        /// <param name="localPath">Path to the local folder containing the files.</param>
        /// <returns></returns>
        public bool fileExistsOnFTP(string test_name, int test_id, string ftpPath, string localPath)
        {
            FtpWebResponse response = null;
            String[] ftpCredentials = m_dbConn.getFtpCredentials(m_user);

            string targetDir = ftpPath + "results/";

            FileInfo fileInf = new FileInfo(localPath);
            String test_name_and_id = test_name + "_" + test_id;

            // This target path is built the same way as in uploadTestFile, so both must change
            // together or the check looks in the wrong place.
            String target = targetDir + '/' + User + '/' + test_name_and_id + '/' + fileInf.Name;

            FtpWebRequest request = (FtpWebRequest)WebRequest.Create(new Uri(target));
            request.Credentials = new NetworkCredential(ftpCredentials[0], ftpCredentials[1]);
            request.KeepAlive = false;

            // Asking for the timestamp is used as an existence probe: any answer means the file is
            // there, and any WebException means it is not.
            request.Method = WebRequestMethods.Ftp.GetDateTimestamp;
            request.UseBinary = true;

            try
            {
                response = (FtpWebResponse)request.GetResponse();
                return true;
            }
            catch (WebException ex)
            {
                response = (FtpWebResponse)ex.Response;
                // A network failure brings no response, only the exception's message.
                File.AppendAllText("syncUploader_err.log", Environment.NewLine + (response != null ? "status: [" + response.StatusCode + "]  " + response.StatusDescription : ex.Message));
                return false;
            }
            finally
            {
                if (response != null)
                {
                    response.Close();
                }
            }
        }

        #region Zip/unzip

        public int CheckZipFileCount(string zipFilePath)
        {
            int cnt = 0;
            // Counts every entry, including directory entries, not just files.
            using (ZipInputStream zipInStream = new ZipInputStream(File.OpenRead(zipFilePath)))
            {
                while (zipInStream.GetNextEntry() != null)
                {
                    cnt++;
                }
            }
            return cnt;
        }

        /// <summary>
        /// Creates a zip archive for all files in the specified folder.
        /// </summary>
        /// <param name="filePath">The folder containing the files to be zipped.</param>
        /// <param name="zipFilePath">The resulting zip file.</param>
        /// <remarks>All files in the folder will be zipped. Sub directories will not be added.</remarks>
        public void ZipFile(string filePath, string zipFilePath)
        {
            // Empty paths and a missing source folder both throw before the zip file is created,
            // so no empty archive is left behind on these errors.
            if (filePath == "" || zipFilePath == "")
            {
                throw new Exception("Dir error!");
            }
            if (!Directory.Exists(filePath))
            {
                throw new Exception("Dir error!");
            }
            try
            {
                // Only files directly in the folder are added, stored by bare file name; files in
                // nested subfolders are left out.
                string[] filenames = Directory.GetFiles(filePath);
                //打开压缩文件
                using (ZipOutputStream s = new ZipOutputStream(File.Create(zipFilePath)))
                {

                    // Level 9 is the strongest compression offered by SharpZipLib.
                    s.SetLevel(9);
                    byte[] buffer = new byte[4096];

                    foreach (string file in filenames)
                    {
                        ZipEntry entry = new ZipEntry(Path.GetFileName(file));
                        // Entries get the current time rather than the file's own modification
                        // time.
                        entry.DateTime = DateTime.Now;
                        s.PutNextEntry(entry);

                        using (FileStream fs = File.OpenRead(file))
                        {
                            int sourceBytes;
                            // The final Write is called with 0 bytes once the file is exhausted,
                            // which adds nothing; an empty file gives an entry with no data.
                            do
                            {
                                sourceBytes = fs.Read(buffer, 0, buffer.Length);
                                s.Write(buffer, 0, sourceBytes);
                            } while (sourceBytes > 0);
                        }
                    }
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
        /// 解压功能(解压压缩文件到同名目录)
        /// </summary>
        /// <param name="zipFilePath">待解压的文件</param>
        public void UnzipFile(string zipFilePath)
        {
            if (zipFilePath == "")
            {
                throw new Exception("Zip error!");
            }
            using (ZipInputStream s = new ZipInputStream(File.OpenRead(zipFilePath)))
            {

                // The archive is unpacked into a folder named after it, beside it; "C:\a\run.zip"
                // goes to "C:\a\run".
                string directoryPath = Path.GetDirectoryName(zipFilePath);
                string fileNameWithoutExt = Path.GetFileNameWithoutExtension(zipFilePath);
                directoryPath = directoryPath + "\\" + fileNameWithoutExt;
                Directory.CreateDirectory(directoryPath);
                string basePath = Path.GetFullPath(directoryPath) + Path.DirectorySeparatorChar;


                ZipEntry theEntry;

                while ((theEntry = s.GetNextEntry()) != null)
                {

                    string directoryName = Path.GetDirectoryName(theEntry.Name);
                    string fileName = Path.GetFileName(theEntry.Name);

                    // Each entry is resolved to a full path with a trailing separator and must
                    // start with the target folder's full path, compared case-insensitively; an
                    // entry such as "..\x.txt" resolves outside it and throws, so nothing is
                    // written beyond the folder.
                    string entryPath = Path.GetFullPath(Path.Combine(directoryPath, theEntry.Name)) + Path.DirectorySeparatorChar;
                    if (!entryPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new Exception("Zip error!");
                    }

                    // Folders named in the entry path are created first so File.Create below has a
                    // parent to write into.
                    if (directoryName.Length > 0)
                    {
                        Directory.CreateDirectory(directoryPath + "\\" + directoryName);
                        directoryName += "\\";

                    }

                    string fullName = directoryPath + "\\" + directoryName + fileName;


                    // Directory-only entries have an empty file name and are skipped, as is any
                    // "Thumbs.db".
                    if (fileName != String.Empty && fileName != "Thumbs.db")
                    {
                        using (FileStream streamWriter = File.Create(fullName))
                        {
                            int size = 2048;
                            byte[] data = new byte[2048];
                            while (true)
                            {
                                // Read on a ZipInputStream returns only the current entry's data,
                                // ending at 0 at the entry's end.
                                size = s.Read(data, 0, data.Length);

                                if (size > 0)
                                {
                                    streamWriter.Write(data, 0, size);
                                }
                                else
                                {
                                    break;
                                }
                            }

                        }
                    }


                }
            }
        }
        #endregion

        #region Misc

        /// <summary>
        /// Deletes a given file or directory on the hard drive.
        /// </summary>
        /// <param name="filePath">Path to the file or directory to be deleted.</param>
        public void DeleteFile(string filePath)
        {
            // A folder is deleted with all its contents; otherwise the path is taken as a file.
            if (Directory.Exists(filePath))
            {
                Directory.Delete(filePath, true);
            }
            else
            {
                File.Delete(filePath);
            }
        }
        #endregion
    }
}
