using System;
using System.IO;
using System.Net;

using ICSharpCode.SharpZipLib;
using ICSharpCode.SharpZipLib.Zip;
using MelmeRen.Properties;

namespace MelmeRen
{
  /// <summary>
  /// Holds one logged-in tester's session. Every "key" argument is an index into DbData, the tests
  /// loaded at login, and the server calls use that entry's test_id.
  /// </summary>
  public class UniversalTestReader
  {
    /// <summary>
    /// User types are compared against the value the server returns at login. Only LIVE_USER
    /// changes behaviour here, in getRecPath.
    /// </summary>
    public const int BASIC_USER = 0;
    public const int LIVE_USER  = 1;
    public const int SUPER_USER = 2;

    public const int TYPE_MIXED = 0;
    public const int TYPE_WATCH = 1;
    public const int TYPE_CLICK = 2;

    /// <summary>
    /// Status ids are written both to the local DataRecord and to the server through SetTestStatus.
    /// </summary>
    public const int STATUS_NEW           = 0;
    public const int STATUS_READY         = 1;
    public const int STATUS_READY_TO_UPLOAD = 2;
    public const int STATUS_DONE          = 3;

    private string m_user;
    private int m_user_type;
    private string m_password;

    private string m_insightCode;

    private DatabaseConnector m_dbConn;
    private DataRecord[] m_dbData;

    //-------------------------------------------------------------------------
    public string User
    {
      get
      {
        return m_user;
      }
    }
    public int UserType
    {
      get
      {
        return m_user_type;
      }
    }

    public string InsightCode
    {
      get
      {
        return m_insightCode;
      }
    }

    public DataRecord[] DbData
    {
      get
      {
        return m_dbData;
      }
    }

    //-------------------------------------------------------------------------
    //-------------------------------------------------------------------------
    ///
    /// CONSTRUCTOR: Univerval Data Reader (USER SPECIFIC)
    ///
    public UniversalTestReader(string usr, string pwd)
    {
      m_dbConn = new DatabaseConnector();

      // An instance exists only after a successful password check. A wrong password raises the
      // tester's failure count on the server, then throws LoginException, so no half-built reader
      // is ever returned.
      if (m_dbConn.passwordOk(usr, pwd))
      {
        m_user = usr;
        m_password = pwd;
        // Tests, insight code and user type are loaded before the last-login time is written, so
        // the stamp is set only once loading has not thrown.
        m_dbData = m_dbConn.getDataForUser(usr);
        m_insightCode = m_dbConn.getInsightCode(usr);
        m_user_type = m_dbConn.getUserType(usr);
        m_dbConn.setLastLoginDatetime(usr);
      }
      else
      {
        //Bad password
        m_dbConn.increaseLoginFailuresForTester(usr);
        throw new LoginException(MelmeRen.Properties.Resources.universalTestReader_loginFailed);
      }
    }

    //-------------------------------------------------------------------------
    public string getRecPath(string path)
    {
      // Live users get a fresh numbered subfolder for each recording. If path\0001 and path\0002
      // exist, path\0003 is created and returned. Other user types record straight into path, and
      // nothing is created for them.
      if (m_user_type == LIVE_USER)
      {
        int recording_id = 0;
        string str_rec_id = "0000";
        bool existing = false;

        do
        {
          ++recording_id;
          // The "0000" format pads to four digits. Past 9999 the names simply grow to five digits.
          str_rec_id = path + "\\" + recording_id.ToString("0000");
          existing = Directory.Exists(str_rec_id);
        }
        while (existing);

        Directory.CreateDirectory(str_rec_id);
        return str_rec_id;
      }

      return path;
    }

    //-------------------------------------------------------------------------
    public void SetTestStatus(int key, int status_id)
    {
      // The local copy is updated before the server call, so the in-memory list shows the new
      // status even if the server call then throws.
      m_dbData[key].status = status_id;
      m_dbConn.setStatus(m_user, m_dbData[key].test_id, status_id);
    }

    //-------------------------------------------------------------------------
    public void SetTestResultsPath(int key)
    {      
      // The result is results/<user>/<name>_<test_id>/, for example results/u1/Promo_42/.
      // uploadTestFile and SetAllStimuliResultsPaths build the same layout, so all three must
      // change together.
      string results_path = "results/" + User + "/" + m_dbData[key].name + "_" + m_dbData[key].test_id + "/";
      m_dbConn.setResultsPath(m_user, m_dbData[key].test_id, results_path);
    }

    //-------------------------------------------------------------------------
    public void SetTestStartDate(int key)
    {
      // This is local time in 24-hour form, sent as text.
      string start_date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
      m_dbConn.setStartDate(m_user, m_dbData[key].test_id, start_date);
    }

    //-------------------------------------------------------------------------
    public void SetTestEndDate(int key)
    {
      string end_date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
      m_dbConn.setEndDate(m_user, m_dbData[key].test_id, end_date);
    }

    //-------------------------------------------------------------------------
    public string GetTestStatusString(int status_id)
    {
      return m_dbConn.getStatus(status_id);
    }

    //-------------------------------------------------------------------------
    public string GetTestTypeString(int type_id)
    {
      return m_dbConn.getType(type_id);
    }

    //-------------------------------------------------------------------------
    public int GetAuxPanelId()
    {
      return m_dbConn.getAuxPanelId(m_user);
    }

    //-------------------------------------------------------------------------
    public string GetPanelLink()
    {
      return m_dbConn.getPanelLink(m_user);
    }

    //-------------------------------------------------------------------------
    public string GetSpeedsterLink()
    {
      return m_dbConn.getSpeedsterLink(m_user);
    }

    //-------------------------------------------------------------------------
    public string GetSurveyArgs()
    {
      return m_dbConn.getSurveyArgs(m_user);
    }


    //-------------------------------------------------------------------------
    public string GetTesterBrowser()
    {
      return m_dbConn.getTesterBrowser(m_user);
    }

    //-------------------------------------------------------------------------
    public DateTime GetDeadline(int key)
    {
      return m_dbConn.getDeadline(m_user, m_dbData[key].test_id);
    }

    //-------------------------------------------------------------------------
    public string GetLanguage()
    {
      return m_dbConn.getLanguage(m_user);
    }

    //-------------------------------------------------------------------------
    public void setSpeedster(int key)
    {
      m_dbConn.setSpeedster(m_user, m_dbData[key].test_id);
    }
    //-------------------------------------------------------------------------
    public void SetAttemptCount(int key, int attemptCount)
    {
      // The local count always goes up by one, while the server receives attemptCount as passed,
      // so the two agree only if the caller passes the next count.
      m_dbData[key].attempt_count++;
      m_dbConn.setAttemptCount(m_user, m_dbData[key].test_id, attemptCount);
    }

    //-------------------------------------------------------------------------
    public void SetStartTask(int key, string taskName)
    {
      m_dbConn.setStartTask(m_user, m_dbData[key].test_id, taskName);
    }

    //-------------------------------------------------------------------------
    public void SetDummyStimuli(int stimuliId)
    {
      m_dbConn.setStimuliUsabilityToDummy(m_user, stimuliId);
    }

    //-------------------------------------------------------------------------
    public void IncTotalTestsDone()
    {
      m_dbConn.increaseTotalTestsDoneForTester(m_user);
    }

    //-------------------------------------------------------------------------
    public void IncCreditCount(int test_id, int creditCount)
    {
      m_dbConn.increaseCreditCount(m_user, test_id, creditCount);
    }
    
    //-------------------------------------------------------------------------
    public void SetAllStimuliResultsPaths(int key, string[] localResultsDirNames)
    {
      // A null array does nothing. Otherwise every file in each folder adds its name without
      // extension as a quoted item, for example 'a','b'. With no files an empty list is sent.
      if (localResultsDirNames != null)
      {
        int[] stimuli_ids = m_dbConn.getTestStimuliIds(m_dbData[key].test_id);
        string names = "";

        foreach (string path in localResultsDirNames)
        {
          string[] files = Directory.GetFiles(path);

          foreach (string f in files) 
          {
            names += "'" + Path.GetFileNameWithoutExtension(f) + "',";
          }
        }

        // This drops the trailing comma left by the loop.
        if (names.Trim().Length > 0)
          names = names.Remove(names.Length - 1);

        string results_path = "results/" + User + "/" + m_dbData[key].name + "_" + m_dbData[key].test_id + "/";

        m_dbConn.setStimuliResultsPath(m_user, results_path, names);
      }
    }

    //-------------------------------------------------------------------------
    private bool stimuliFoundInFileList(string stimuli, string[] fileList)
    {
      int i = 0;
      bool found = false;

      while (i < fileList.Length && !found)
      {
        string filename = Path.GetFileNameWithoutExtension(fileList[i]);
        // A stimulus also counts as present when only its "<name>_corrected" file exists. The
        // comparison is culture-sensitive.
        found = (filename.CompareTo(stimuli) == 0) || (filename.CompareTo(stimuli + "_corrected") == 0);
        i++;
      }
      return found;
    }

    //-------------------------------------------------------------------------
    public void SetStimuliOrder(int[] stimuliIds)
    {
      // The array position becomes the stored order, starting at zero.
      for (int i = 0; i < stimuliIds.Length; ++i)
        m_dbConn.setStimuliOrder(m_user, stimuliIds[i], i);
    }

    //-------------------------------------------------------------------------
    public int[] GetGroupStimuli(int key)
    {
      return m_dbConn.getGroupStimuliIds(m_dbData[key].test_id, m_user);
    }

    //-------------------------------------------------------------------------
    public string InsertOrSpliceFreeBrowsingStimuli(int key, string url, int ordinal_no, string task_name)
    {
      int stimuli_id = m_dbConn.insertOrSpliceStimuli(m_dbData[key].test_id, m_dbData[key].name, m_user, url, ordinal_no, task_name);
      return m_dbConn.getStimuliName(stimuli_id);
    }

    //-------------------------------------------------------------------------
    public void closeDbConnection()
    {
      if (m_dbConn != null)
        m_dbConn.closeConnection();
    }

    //-------------------------------------------------------------------------
    //-------------------------------------------------------------------------
    ///
    /// DOWNLOAD Test File from FTP
    ///
    public bool downloadTestFile(int key, string localPath)
    {
      // Returns true only when the FTP reply starts with 226, transfer complete. Any failure,
      // including a bad path or bad credentials, is rethrown with the connection-error text in
      // front of the original message.
      try
      {
        //FIND OUT File name and get path in the FTP
        string[] cred = m_dbConn.getFtpCredentials(m_user);
        FileInfo dstFile = new FileInfo(localPath);

        // The test's stored path is relative to the configured FTP root.
        String ftpPath = Settings.Default.ftp_path + m_dbData[key].path;  // Full path of the FTP document
        //--------------------------------------------------------------

        FtpWebRequest tFtpWebRequest = (FtpWebRequest)WebRequest.Create(new Uri(ftpPath));
        tFtpWebRequest.Credentials = new NetworkCredential(cred[0], cred[1]);
        tFtpWebRequest.KeepAlive = false;
        tFtpWebRequest.Method = WebRequestMethods.Ftp.DownloadFile;
        tFtpWebRequest.UseBinary = true;

        int buffLength = 2048;
        byte[] buff = new byte[buffLength];
        int contentLen;

        // Create truncates a file already there, so no old bytes stay behind the download.
        using (FileStream fs = dstFile.Create())
        using (FtpWebResponse response = (FtpWebResponse)tFtpWebRequest.GetResponse())
        using (Stream strm = response.GetResponseStream())
        {
          contentLen = strm.Read(buff, 0, buffLength);

          while (contentLen != 0)
          {
            fs.Write(buff, 0, contentLen);
            contentLen = strm.Read(buff, 0, buffLength);
          }

          strm.Close();
          fs.Close();

          String respond = response.StatusDescription;

          if (respond.Substring(0, 3) == "226")
            return true;

          return false;
        }
      }
      catch (Exception ex)
      {
        throw new Exception(Resources.universalTestReader_connectionError + ex.Message);
      }
    }

    //-------------------------------------------------------------------------
    ///
    /// UPLOAD Test FOLDER to FTP
    ///
    public bool uploadTestFolder(int key, string localPath)
    {
      bool ok = true;

      // Each subfolder is zipped to a sibling .zip first, so the file scan below picks the
      // archives up. The folders themselves are never uploaded.
      string[] testResultsFolders = Directory.GetDirectories(localPath);

      foreach (string folder in testResultsFolders)
        ZipFile(folder, folder+".zip");

      string[] testFiles = Directory.GetFiles(localPath);

      // Uploading goes on after a failed file. The result is false if any single upload failed.
      foreach (string file in testFiles)
      {
        if (uploadTestFile(key, file) == false)
          ok = false;
      }

      return ok;
    }

    //-------------------------------------------------------------------------
    public bool uploadLogs(int key, string localPath)
    {
      bool ok = true;

      string[] testFiles = Directory.GetFiles(localPath);

      foreach (string file in testFiles)
      {
        string ext = Path.GetExtension(file);
        // Only .log and .avi files are sent, and the extension match is case-sensitive.
        if (ext.CompareTo(".log") == 0 || ext.CompareTo(".avi") == 0)
          if (uploadTestFile(key, file) == false)
            ok = false;
      }

      return ok;
    }

    //-------------------------------------------------------------------------
    private bool CreateFTPDirectory(String directory, String username, String pass)
    {
      // Creates one directory level. A 550 "file unavailable" reply is treated as success, so an
      // already existing folder does not stop repeated uploads.
      try
      {
        FtpWebRequest request = (FtpWebRequest)WebRequest.Create(new Uri(directory));
        request.Method = WebRequestMethods.Ftp.MakeDirectory;
        request.Credentials = new NetworkCredential(username, pass);
        request.UsePassive = true;
        request.UseBinary = true;
        request.KeepAlive = false;
        FtpWebResponse response = (FtpWebResponse)request.GetResponse();
        Stream ftpStream = response.GetResponseStream();
        ftpStream.Close();
        response.Close();
        return true;
      }
      catch (WebException ex)
      {
        FtpWebResponse response = (FtpWebResponse)ex.Response;

        // A network failure brings no response at all.
        if (response == null)
          return false;

        if (response.StatusCode == FtpStatusCode.ActionNotTakenFileUnavailable)
        {
          response.Close();
          return true;
        }
        response.Close();
        return false;
      }
    }

    //-------------------------------------------------------------------------
    public bool uploadTestFile(int key, string localPath)
    {
      try
      {
        //FIND OUT File name and get path in the FTP
        string[] cred = m_dbConn.getFtpCredentials(m_user);
        string baseFTPDir = Settings.Default.ftp_path + "results/";
        FileInfo dstFile = new FileInfo(localPath);        
        //--------------------------------------------------------------

        string childFolder = m_dbData[key].name + "_" + m_dbData[key].test_id;
        // FTP MKD creates a single level, so the user folder must exist before the test folder
        // inside it.
        string tmp_path = baseFTPDir + "/" + User;

        if( !CreateFTPDirectory(tmp_path, cred[0], cred[1]))
          return false;

        tmp_path = baseFTPDir + "/" + User + "/" + childFolder;

        if (!CreateFTPDirectory(tmp_path, cred[0], cred[1]))
          return false;

        String ftpPath = baseFTPDir + "/" + User + "/" + childFolder + "/" + dstFile.Name;

        FtpWebRequest tFtpWebRequest = (FtpWebRequest)WebRequest.Create(new Uri(ftpPath));
        tFtpWebRequest.Credentials = new NetworkCredential(cred[0], cred[1]);
        tFtpWebRequest.KeepAlive = false;
        tFtpWebRequest.Method = WebRequestMethods.Ftp.UploadFile;
        tFtpWebRequest.UseBinary = true;
        // ContentLength is taken from the local file size before sending.
        tFtpWebRequest.ContentLength = dstFile.Length;

        int buffLength = 2048;
        byte[] buff = new byte[buffLength];
        int contentLen;

        using (FileStream fs = dstFile.OpenRead())
        using (Stream strm = tFtpWebRequest.GetRequestStream())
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

        using (FtpWebResponse response = (FtpWebResponse)tFtpWebRequest.GetResponse())
        {
          String respond = response.StatusDescription;

          // Only a 226 reply counts as a completed upload.
          if (respond.Substring(0, 3) == "226")
            return true;

          return false;
        }
      }
      catch (Exception ex)
      {
        throw new Exception(ex.Message);
      }
    }


    //-------------------------------------------------------------------------
    public int CheckZipFileCount(string zipFilePath)
    {
      // Every entry is counted, directory entries included.
      int count = 0;

      using (ZipInputStream s = new ZipInputStream(File.OpenRead(zipFilePath)))
      {
        while ( s.GetNextEntry() != null)
        {
          count++;
        }
      }
      return count;
    }

    //-------------------------------------------------------------------------
    ///
    /// ZIP FILE(S)
    ///
    public void ZipFile(string filePath, string zipFilePath)
    {
      // Empty paths or a missing source folder are rejected before any zip file is created.
      if ((filePath == "") || (zipFilePath == ""))
      {        
        throw new Exception(Resources.directory_error);
      }
      else
      {
        if (!System.IO.Directory.Exists(filePath))
          throw new Exception(Resources.directory_error);
      }

      try
      {
        // Only top-level files are added, and subfolders are ignored. Entry names are bare file
        // names, so the archive is flat.
        string[] filenames = Directory.GetFiles(filePath);

        using (ZipOutputStream tZipStream = new ZipOutputStream(File.Create(zipFilePath)))
        {
          // Level 9 is the strongest compression.
          tZipStream.SetLevel(9);

          byte[] buffer = new byte[4096];

          foreach (string file in filenames)
          {
            ZipEntry entry = new ZipEntry(Path.GetFileName(file));
            entry.DateTime = DateTime.Now;

            tZipStream.PutNextEntry(entry);

            using (FileStream fs = File.OpenRead(file))
            {
              int sourceBytes;
              // The last pass writes a zero-length chunk, which adds nothing to the entry.
              do
              {
                sourceBytes = fs.Read(buffer, 0, buffer.Length);
                tZipStream.Write(buffer, 0, sourceBytes);
              } while (sourceBytes > 0);
            }
          }
          tZipStream.Finish();
          tZipStream.Close();

        } //End using
      }
      catch (Exception e)
      {
        throw new Exception(e.Message);
      }
    }

    //-------------------------------------------------------------------------
    ///
    /// UNZIP FILE
    ///
    public void UnzipFile(string zipFilePath)
    {
      // Extracts next to the zip into a folder named after it. For example C:\t\a.zip goes to
      // C:\t\a\, which is created if missing.
      if (zipFilePath == "")
      {        
        throw new Exception(Resources.zipFileError);
      }
      using (ZipInputStream tZipInputStream = new ZipInputStream(File.OpenRead(zipFilePath)))
      {
        string sRootDirectory = Path.GetDirectoryName(zipFilePath);
        string fileName = Path.GetFileNameWithoutExtension(zipFilePath);

        sRootDirectory += "\\" + fileName;

        System.IO.Directory.CreateDirectory(sRootDirectory);

        ZipEntry tZipEntry;
        while ((tZipEntry = tZipInputStream.GetNextEntry()) != null)
        {
          string directoryName = Path.GetDirectoryName(tZipEntry.Name);

          if (directoryName.Length > 0)
            directoryName += "\\";

          // Get File Name
          string fileOfZip = Path.GetFileName(tZipEntry.Name);
          string filePathToSave = sRootDirectory + "\\" + directoryName + fileOfZip;

          // An entry whose path resolves outside the target folder, for example through "..",
          // aborts the whole extraction.
          if (!IsInsideDirectory(sRootDirectory, filePathToSave))
            throw new Exception(Resources.zipFileError);

          if (directoryName.Length > 0)
            System.IO.Directory.CreateDirectory(sRootDirectory + "\\" + directoryName);

          // Directory-only entries and Thumbs.db files are not written.
          if (fileOfZip != string.Empty && fileOfZip != "Thumbs.db")
          {
            using (FileStream tFileStream = File.Create(filePathToSave))
            {
              //Copy file from zip to working directory
              int bytesRead;
              byte[] buffer = new byte[2048];

              while (true)
              {
                bytesRead = tZipInputStream.Read(buffer, 0, buffer.Length);
                if (bytesRead <= 0)
                  break;
                tFileStream.Write(buffer, 0, bytesRead);
              }
            }
          }
        }
      }
    }
    //-------------------------------------------------------------------------
    private static bool IsInsideDirectory(string rootDirectory, string path)
    {
      // The separator is appended so that a root of C:\t\a does not match a sibling such as
      // C:\t\ab\x. The match ignores case, as Windows paths do.
      string root = Path.GetFullPath(rootDirectory).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
      string fullPath = Path.GetFullPath(path);
      return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// DELETES the given file.
    /// 
    /// In case of Directory, does a recursive delete on all files and directories.
    /// </summary>
    /// <param name="filePath"></param>
    public void DeleteFile(string filePath)
    {
      // A directory is removed with all of its contents. Anything else is deleted as a file.
      if (Directory.Exists(filePath))
        Directory.Delete(filePath, true);
      else
        File.Delete(filePath);
    }
  }
}
