using System.Text;

namespace Mivanix.EslControl
{
    public static  class FileHelper
    {
		/// <summary>
		/// Each call gets a fresh random subfolder, so the same fileName never collides.
		/// </summary>
		public static bool TryStoreFileInTempFolder(string[] contents, string fileName, out string filePath)
		{
			string tempDirPath = System.IO.Path.Combine(Properties.Settings.GetTempPath(), System.IO.Path.GetRandomFileName());
			System.IO.Directory.CreateDirectory(tempDirPath);

			filePath = System.IO.Path.Combine(tempDirPath, fileName);
			return StoreFile(contents, filePath);
		}

		public static bool StoreFile(string[] contents, string filePath)
		{
			// An existing file is first waited on for up to 5 seconds. A new file is written
			// directly.
			if (System.IO.File.Exists(filePath))
			{
				if(WaitReady(filePath, 5000) < 0)
					return false;
			}
			try
			{
				System.IO.File.WriteAllLines(filePath, contents, Encoding.UTF8);
			}
			catch (Exception ex)
			{
				EslController.LogException("Storing file went wrong. Path: " + filePath + ". Error: " + ex.Message);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Returns 0 once the file opens for read/write. Returns -1 on a missing file or folder,
		/// denied access, or timeout. Polls every 100 ms.
		/// </summary>
		public static int WaitReady(string fileName, int timeout)
		{
			// Wait for the return of a File.WriteAllTextAsync. Windows should take care of this automatically, but on a slower machine
			// this might take more time. A timeout of 5 seconds should be more than enough. (Waits every 100ms, thus 50 times max)
			while (timeout > 0)
			{
				try
				{
#pragma warning disable CA1416
					// Asking for write access fails while another process still holds the file.
					// The resulting IOException leads to a retry.
					using (Stream stream = new FileStream(fileName, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
					{
#pragma warning restore CA1416
						if (stream != null)
							return 0;
					}
				}
				catch (FileNotFoundException)
				{
					EslController.LogException("File not found: " + fileName);
					return -1;
				}
				catch (DirectoryNotFoundException)
				{
					EslController.LogException("Directory not found: " + fileName);
					return -1;
				}
				catch (IOException e)
				{
					EslController.LogMessage(e.Message + "(Waiting for release)");
				}
				catch (UnauthorizedAccessException)
				{
					EslController.LogFatalException($"Could not process '{fileName}'. Please verify you have full read/write access in the configured Input-folder!", "Warning");
					return -1;
				}
				catch
				{
					// Something else went wrong no need for user to know. Fail silently.
				}

				// Wait         
				Thread.Sleep(100);
				timeout -= 100;
			}
			return -1;
		}

		/// <summary>
		/// Gets the MD5 has of a specific file's contents.
		/// </summary>
		/// <returns>The bytes or null, if an error occurred.</returns>
		public static byte[]? GetFileMD5Hash(string filePath)
		{
			try
			{
				using (var md5 = System.Security.Cryptography.MD5.Create())
				{
					using (FileStream fileStream = File.OpenRead(filePath))
					{
						// MD5 always yields 16 bytes.
						return  md5.ComputeHash(fileStream);
					}
				}
			}
			catch (Exception e)
			{
				EslController.LogException("Could not calculate MD5 hash of file " + filePath + ". Reason: " + e.Message);
				return null;
			}		
		}
	}
}
