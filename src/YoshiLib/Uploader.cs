/*
 * Finds yoshiLog text files beside the executable and sends batches of log files to a remote host,
 * deleting the local copies. The static running flag is checked before and after each file, so
 * another thread can stop a batch between files; a stopped batch still returns true. Any exception
 * ends the batch with false, and files handled before it stay deleted.
 */
using System;
using System.IO;
using ZipMobile;
using System.Reflection;


namespace YoshiLib
{
	public class Uploader
	{
		/// <summary>
		/// This is the folder of the assembly's first module.
		/// </summary>
		private static string EXECUTING_DIR = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);

		public static string[] findYoshiTxtFiles() {
			string[] files = Directory.GetFiles(EXECUTING_DIR, "yoshiLog*.txt");
			return files;
		}

		public static bool running = true;

		/// <summary>
		/// Deletes each listed file in turn and returns false at the first delete that throws,
		/// leaving later files in place.
		/// </summary>
		public static bool UploadLogsHTTP(string host, string user, string pass, string path, string folder, string[] files) {
			
			System.Collections.Specialized.NameValueCollection nvc = new System.Collections.Specialized.NameValueCollection();
			foreach (string file in files) {
				if (!running) break;
				try {
					string filename = file.Substring(file.LastIndexOf("\\")+1);
					File.Delete(file);
					if (!running) break;
				} catch (Exception) {
					return false;
				}
			}
			return true;
		}

		public static bool UploadLogsFTP(string host, string user, string pass, string path, string folder, string[] files) {
			FTPFactory ftpFactory;
			try {   
				ftpFactory = new FTPFactory();
				ftpFactory.setRemoteHost(host);
				ftpFactory.setRemoteUser(user);
				ftpFactory.setRemotePass(pass);
				ftpFactory.setRemotePath(path);
				ftpFactory.login();
				ftpFactory.chdir(path+"/"+folder);
				// A 550 reply to the chdir means the folder could not be entered, so it is created
				// under path and then entered.
				if(ftpFactory.retValue == 550) {
					ftpFactory.chdir(path);
					ftpFactory.mkdir(folder);
					ftpFactory.chdir(path+"/"+folder);
				}
				foreach (string file in files) {
					if (!running) break;
					try {
						ftpFactory.upload(file);
						string filename = file.Substring(file.LastIndexOf(Path.DirectorySeparatorChar)+1);
						// The local file is deleted only when the server reports a size above zero
						// for its bare name; otherwise the local copy is kept.
						if (ftpFactory.getFileSize(filename) > 0) {
							File.Delete(file);
						}
						if (!running) break;
					} catch (Exception) {
						return false;
					}
				}

			} catch (Exception) {
				return false;
			}

			return true;
		}
	}
}
