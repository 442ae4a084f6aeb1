/*
 * Downloads one patch archive over HTTP or HTTPS into a local file, and wraps a delegate pair as a
 * WPF ICommand. Download makes up to three attempts and truncates the destination on each one. It
 * streams the body in 64 KB chunks under a byte cap and honours pause and cancellation between
 * chunks. It retries only on transport failures or 408, 429 and 5xx responses, waiting longer
 * after each failure.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Threading;

namespace Updater.UtilsClasses
{
	public static class PatchDownloader
	{
		/// <summary>
		/// Throws InvalidDataException for a bad URL, a non-200 status, or a body that is too large
		/// or too short. progress receives the bytes written so far, the declared Content-Length
		/// (-1 when the server sends none) and the size of the last chunk.
		/// </summary>
		public static void Download(string url, string destination, long maximumBytes, CancellationToken token, Action<long, long, int> progress = null, Action<CancellationToken> waitIfPaused = null)
		{
			Uri uri;
			// Relative URLs, schemes other than http and https, and URLs that carry user info are
			// rejected before any request is made.
			if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) || !string.IsNullOrEmpty(uri.UserInfo))
				throw new InvalidDataException("Unsupported download URL.");

			// attempt runs 0, 1, 2, and the WebException handler rethrows once attempt reaches 2,
			// so at most three requests are sent.
			for (var attempt = 0;; attempt++)
			{
				token.ThrowIfCancellationRequested();
				if (waitIfPaused != null)
					waitIfPaused(token);
				var request = (HttpWebRequest)WebRequest.Create(uri);
				request.Timeout = 15000;
				request.ReadWriteTimeout = 30000;
				request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
				request.ServicePoint.ConnectionLimit = 16;

				try
				{
					// Registering Abort lets a cancel interrupt a blocked GetResponse or Read. The
					// filtered catch below turns the resulting exception into
					// OperationCanceledException.
					using (token.Register(request.Abort))
					using (var response = (HttpWebResponse)request.GetResponse())
					using (var responseStream = response.GetResponseStream())
					{
						// A missing Content-Length reads as -1 and passes this check, and the
						// per-chunk limit below still caps the body.
						if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > maximumBytes)
							throw new InvalidDataException("Unexpected download response or archive size.");

						using (var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None))
						{
							var buffer = new byte[65536];
							long written = 0;
							int read;
							while (true)
							{
								if (waitIfPaused != null)
									waitIfPaused(token);
								token.ThrowIfCancellationRequested();
								read = responseStream.Read(buffer, 0, buffer.Length);
								if (read == 0)
									break;
								// The check runs before writing, so the file never grows past
								// maximumBytes. With a cap of 100000 and 65536 already written, a
								// 40000-byte chunk exceeds the 34464 remaining and throws.
								if (read > maximumBytes - written)
									throw new InvalidDataException("Download exceeds the expected archive size.");
								output.Write(buffer, 0, read);
								written += read;
								if (progress != null)
									progress(written, response.ContentLength, read);
							}
							token.ThrowIfCancellationRequested();
							// Catches a connection that closed early, and is skipped when no
							// length was declared.
							if (response.ContentLength >= 0 && written != response.ContentLength)
								throw new InvalidDataException("Incomplete download.");
						}
					}

					break;
				}
				catch (Exception) when (token.IsCancellationRequested)
				{
					// Any failure while the token is cancelled, including the WebException raised
					// by Abort, is reported as cancellation and is not retried.
					throw new OperationCanceledException(token);
				}
				catch (WebException ex)
				{
					var response = ex.Response as HttpWebResponse;
					var statusCode = response == null ? 0 : response.StatusCode;
					if (response != null)
						response.Dispose();
					// Status 0 means no HTTP response arrived, as with a timeout or a connection
					// failure. InvalidDataException is not caught here and ends the download at
					// once.
					var retryable = statusCode == 0 || (int)statusCode == 408 || (int)statusCode == 429 || (int)statusCode >= 500;
					if (!retryable || attempt >= 2)
						throw;
				}

				// Waits 1 s after the first failure and 2 s after the second, and returns early
				// with cancellation if the token fires during the wait.
				if (token.WaitHandle.WaitOne(1000 * (attempt + 1)))
					throw new OperationCanceledException(token);
			}
		}
	}
	/// <summary>
	/// Adapts an execute delegate and an optional predicate to ICommand, and with no predicate the
	/// command is always executable.
	/// </summary>
	public class RelayCommand : System.Windows.Input.ICommand
	{
		private readonly System.Action<object> _execute;
		private readonly System.Predicate<object> _canExecute;
		/// <summary>
		/// Subscribers are attached to CommandManager.RequerySuggested, so WPF re-queries
		/// CanExecute on its own schedule and this class has no method to raise the event.
		/// </summary>
		public event EventHandler CanExecuteChanged
		{
			add { System.Windows.Input.CommandManager.RequerySuggested += value; }
			remove { System.Windows.Input.CommandManager.RequerySuggested -= value; }
		}
		public RelayCommand(System.Action<object> execute, System.Predicate<object> canExecute = null)
		{
			if (execute == null) { throw new ArgumentNullException("execute"); }
			_execute = execute;
			_canExecute = canExecute;
		}
		[System.Diagnostics.DebuggerStepThrough]
		public bool CanExecute(object parameter)
		{
			return _canExecute == null || _canExecute(parameter);
		}
		public void Execute(object parameter = null)
		{
			_execute(parameter);
		}
	}
}
