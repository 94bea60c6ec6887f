using MelmeRen;
using Xunit;

namespace Tests
{
    /// <summary>The database rules the jobs rest on, through MelmeRen's DatabaseConnector and the services of stubs/services.sh.</summary>
    public class DatabaseTests
    {
        [Fact]
        public void PasswordOkAcceptsOnlyTheTestersPassword()
        {
            DatabaseConnector db = new DatabaseConnector();
            Assert.True(db.passwordOk("tester", "tester"));
            Assert.False(db.passwordOk("tester", "wrong"));
        }

        [Fact]
        public void SetStatusIsReadBack()
        {
            DatabaseConnector db = new DatabaseConnector();
            Assert.True(db.setStatus("tester", 3, 2));
            Assert.Equal(2, db.getStatusForUser("tester", 3));
            db.setStatus("tester", 3, 3);
        }

        [Fact]
        public void FtpPasswordIsStoredEncryptedAndReadBack()
        {
            DatabaseConnector db = new DatabaseConnector();
            Assert.True(db.setFtpPass("tester", "ftppass"));
            Assert.DoesNotContain("ftppass", db.responseTo("SELECT ftp_pass FROM tester WHERE username = 'tester'"));
            Assert.Equal(new[] { "ftpuser", "ftppass" }, db.getFtpCredentials("tester"));
        }
    }
}
