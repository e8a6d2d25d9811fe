/*
 * Sends one local file to the server as a multipart/form-data POST and reports the outcome through
 * OnUploadFile. Upload builds the part header and trailing boundary, opens the file, sets the
 * exact content length and passes everything in an UploadInfo to BeginGetRequestStream.
 * EndUploadFileEx then writes header, file bytes and trailer, and starts the response.
 * EndUploadFileEx2 reads the response and raises the event: true on success, false on any
 * exception in either callback.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Collections.Specialized;

namespace YoshiLib {
	internal class UploadFileEx {
		/// <summary>
		/// Receives true only after the whole response body has been read; receives false if
		/// writing the body or getting the response threw.
		/// </summary>
		public delegate void UploadFileEventHandler(bool worked);
		public event UploadFileEventHandler OnUploadFile;

		/// <summary>
		/// "doupload.php" is appended with no separator, so this value must end with a slash.
		/// </summary>
		private string server;

		public UploadFileEx(string server) {
			this.server = server;
		}

		public void Upload(string uploadfile,string fileFormName,string contenttype) {
			string url = server + "doupload.php";
			NameValueCollection nvc = new System.Collections.Specialized.NameValueCollection();
			if (fileFormName == null || fileFormName.Length == 0) {
				fileFormName = "file";
			}
			if (contenttype == null || contenttype.Length == 0) {
				contenttype = "application/octet-stream";
			}
			// nvc is always new and empty here, so the loop adds nothing and the URI ends in a
			// bare "?".
			string querystring = "?";
			if (nvc != null) {
				foreach (string key in nvc.Keys) {
					querystring += key + "=" + nvc.Get(key) + "&";
				}
			}

			Uri uri = new Uri(url + querystring);
			
			// The boundary is ten dashes followed by the current tick count in hex.
			string boundary = "----------" + DateTime.Now.Ticks.ToString("x");
			
			HttpWebRequest webrequest = (HttpWebRequest) HttpWebRequest.Create(uri);
			webrequest.ContentType = "multipart/form-data; boundary=" + boundary;
			webrequest.Method = "POST";
			webrequest.AllowWriteStreamBuffering = true;
			
			// Build up the post message header
			StringBuilder sb = new StringBuilder();
			// The part header is the "--" boundary line, then Content-Disposition with the form
			// field name and the file name without its directory, then Content-Type, then a blank
			// line that separates the headers from the file bytes.
			sb.Append("--");
			sb.Append(boundary);
			sb.Append("\r\n");
			sb.Append("Content-Disposition: form-data; name=\"");
			sb.Append(fileFormName);
			sb.Append("\"; filename=\"");
			sb.Append(Path.GetFileName(uploadfile));
			sb.Append("\"");
			sb.Append("\r\n");
			sb.Append("Content-Type: ");
			sb.Append(contenttype);
			sb.Append("\r\n");
			sb.Append("\r\n");
			
			string postHeader = sb.ToString();
			byte[] postHeaderBytes = Encoding.UTF8.GetBytes(postHeader);
			
			// Build the trailing boundary string as a byte array
			// ensuring the boundary appears on a line by itself
			byte[] boundaryBytes = Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");
			
			// The file stays open until the finally block in EndUploadFileEx closes it.
			FileStream fileStream = new FileStream(uploadfile, 
				FileMode.Open, FileAccess.Read);
			// ContentLength must equal exactly what EndUploadFileEx writes. For example, a
			// 120-byte header, a 1000-byte file and a 30-byte trailer give 1150.
			long length = postHeaderBytes.Length + fileStream.Length + 
				boundaryBytes.Length;
			webrequest.ContentLength = length;

			UploadInfo upi = new UploadInfo();
			upi.postHeaderBytes = postHeaderBytes;
			upi.fileStream = fileStream;
			upi.webrequest = webrequest;
			upi.boundaryBytes = boundaryBytes;

			// Returns at once; the result arrives only through the OnUploadFile event.
			webrequest.BeginGetRequestStream(new AsyncCallback (EndUploadFileEx),upi);
		}

		private void EndUploadFileEx(IAsyncResult ar) {
			UploadInfo upi = (UploadInfo) ar.AsyncState;
			WebRequest webrequest = upi.webrequest;

			Stream requestStream = null;
			try {
				requestStream = webrequest.EndGetRequestStream(ar);

				// Write out our post header
				requestStream.Write(upi.postHeaderBytes, 0, 
					upi.postHeaderBytes.Length);

				// Write out the file contents
				byte[] buffer=new Byte[Math.Min(4096, (int)upi.fileStream.Length)];
				// The buffer holds at most 4096 bytes and is never larger than the file. For an
				// empty file it has zero length, so the first Read returns 0 and only the header
				// and trailer are sent.
				int bytesRead = 0;
				while ((bytesRead = upi.fileStream.Read(buffer,
					0, buffer.Length)) != 0) {
					requestStream.Write (buffer, 0, bytesRead);
				}

				// Write out the trailing boundary
				requestStream.Write(upi.boundaryBytes, 0, upi.boundaryBytes.Length);
				// Closing the stream ends the request body before the response is asked for.
				requestStream.Close();
			} catch (Exception) {
				// Aborting lets go of a request stream left half written.
				webrequest.Abort();
				OnUploadFile(false);
				return;
			} finally {
				// Runs on both the success path and the failure path, so the file handle is always
				// released.
				upi.fileStream.Close();
			}

			// Reached only when the whole body was written; a failure has already returned.
			webrequest.BeginGetResponse(new AsyncCallback(EndUploadFileEx2),webrequest);
		}

		/// <summary>
		/// EndGetResponse throws for error HTTP statuses, so a non-success reply ends up as false.
		/// On success, the body is read to the end and discarded.
		/// </summary>
		private void EndUploadFileEx2(IAsyncResult ar) {
			WebRequest webrequest = (WebRequest)ar.AsyncState;
			WebResponse responsew = null;

			try {
				responsew = webrequest.EndGetResponse(ar);

				StreamReader s = new StreamReader(responsew.GetResponseStream());
				s.ReadToEnd();
			} catch (Exception) {
				OnUploadFile(false);
				return;
			} finally {
				if (responsew != null) {
					responsew.Close();
				}
			}
			OnUploadFile(true);
		}

		public void Cancel() {
		}
	}

	/// <summary>
	/// Carries the request, the open file and both byte blocks from Upload to EndUploadFileEx as
	/// the async state.
	/// </summary>
	public class UploadInfo {
		public FileStream fileStream;
		public byte[] postHeaderBytes;
		public WebRequest webrequest;
		public byte[] boundaryBytes;
	}
}
