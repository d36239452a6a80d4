/*
 * Reads a small JSON file through BudsManager.GetAccountInfo. It checks that a Status of "2" maps
 * to LoginRequest and that a path with no file gives null. The finally block deletes the temporary
 * file even when an assertion fails.
 */
using System.IO;
using EasyConnectManager.Data;
using EasyConnectManager.Manager;
using Xunit;

namespace EasyConnectManager.Tests
{
    public class BudsManagerTests
    {
        [Fact]
        public void GetAccountInfo_ReadsLoginRequest_AndGivesNullForMissingFile()
        {
            string filePath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            File.WriteAllText(filePath, "{\"UserName\":\"user\",\"Status\":\"2\"}");
            try
            {
                QuavilorAccountInfo accountInfo = BudsManager.GetAccountInfo(filePath);

                Assert.Equal(QuavilorAccountInfo.StatusType.LoginRequest, accountInfo.GetStatusType());
                Assert.Null(BudsManager.GetAccountInfo(filePath + ".missing"));
            }
            finally
            {
                File.Delete(filePath);
            }
        }
    }
}
