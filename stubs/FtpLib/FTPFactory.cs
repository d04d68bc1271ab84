// Replacement for the FtpLib FTP client library, which no package registry serves:
// only the members that SelfUpdate calls, handing the FTP work on to FluentFTP.
using System;
using System.Net;
using FluentFTP;

namespace FtpLib
{
    public class FTPFactory
    {
        FtpClient client = new FtpClient();

        public void setRemoteHost(string remoteHost)
        {
            client.Host = remoteHost;
        }

        public void setRemoteUser(string remoteUser)
        {
            client.Credentials = new NetworkCredential(remoteUser, client.Credentials?.Password);
        }

        public void setRemotePass(string remotePass)
        {
            client.Credentials = new NetworkCredential(client.Credentials?.UserName, remotePass);
        }

        public void login()
        {
            client.Connect();
        }

        public string getRemotePath()
        {
            return client.GetWorkingDirectory();
        }

        public void chdir(string dirName)
        {
            client.SetWorkingDirectory(dirName);
        }

        // A value not above 0 when the server lacks the file.
        public long getFileSize(string fileName)
        {
            return client.GetFileSize(fileName);
        }

        public void download(string remFileName, string locFileName)
        {
            if (client.DownloadFile(locFileName, remFileName) != FtpStatus.Success)
            {
                throw new Exception("Could not download " + remFileName);
            }
        }

        public void close()
        {
            client.Disconnect();
        }
    }
}
