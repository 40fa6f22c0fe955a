/*
 * Writes a content stream and its XML-serialized FileMetadata as two named entries of a
 * password-protected archive, extracts the content entry back to a file, and reads the metadata
 * entry alone. Compress and Decompress first build their output in the working folder and only
 * then copy it to the requested path, and the temporary file is deleted afterwards whether or not
 * the work succeeded.
 */
using EPNetUtils.Helper;
using EPNetUtils.Helper.FileSecurity;
using EPNetUtils.Helper.Log;
using Telemetry;
using RemediationCommon;
using RemediationCommon.Entities;
using RemediationCommon.Helper;
using RemediationCommon.Misc;
using System;
using System.IO;
// EPNetUtils.Helper has a ZipHelper of its own.
using ZipHelper = RemediationCommon.Helper.ZipHelper;

namespace QuarantineOperationsLib
{
	public class ZipOperations
	{
		private static readonly Type _source = typeof(ZipOperations);

		private readonly string _password;

		/// <summary>
		/// Archives created earlier are read by these entry names, so both must stay unchanged.
		/// </summary>
		public static readonly string file_entry = "file_entry";
		public static readonly string metadata_entry = "metadata_entry";

		public ZipOperations(string password)
		{
			_password = password;
		}

		/// <summary>
		/// Only the metadata entry is read, so no content is extracted.
		/// </summary>
		public static FileMetadata GetMetadata(string archivePath, string password)
		{
			var metadataString = ZipHelper.GetEntryString(archivePath, metadata_entry, null);
			return XMLHelper.XMLDeserializeObject<FileMetadata>(metadataString);
		}

		public void Compress(Stream source, string dest, FileMetadata fileMetadata)
		{
			// Compress refuses an existing destination, while Decompress overwrites one.
			UseTemporaryDestination(dest, tempDest => InternalCompress(source, tempDest, fileMetadata), false);
		}

		public void Decompress(string source, string dest)
		{
			UseTemporaryDestination(dest, tempDest => InternalDecompress(source, tempDest), true);
		}

		private void UseTemporaryDestination(string askingDestination, Action<string> act, bool overwrite)
		{
			// The temporary file is named after the destination's file name: 'C:\Q\abc' becomes
			// 'abc' in the working folder. A leftover file from an earlier run is deleted first.
			string tmpDest = Path.Combine(PathProvider.WorkingFolder, Path.GetFileName(askingDestination));
			File.Delete(tmpDest);
			try
			{
				// This check runs before any work, so a refused destination costs nothing.
				if (!overwrite && File.Exists(askingDestination))
					throw new Exception("Destination file has already exits and can't override");

				act(tmpDest);

				string dir = Path.GetDirectoryName(askingDestination);
				// A missing parent directory is created before the copy.
				if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
					Directory.CreateDirectory(dir);

				try
				{
					// Copying the finished temporary file means a failed compression or extraction
					// leaves the destination untouched.
					File.Copy(tmpDest, askingDestination, true);
				}
				catch (UnauthorizedAccessException)
				{
					// After an access denial ownership of the directory is taken and the copy
					// retried once; if ownership fails, the access denial is raised again.
					if (FileSecurityHelper.TakeOwnership(Path.GetDirectoryName(askingDestination)))
						File.Copy(tmpDest, askingDestination, true);
					else
						throw;
				}
				catch (Exception ex)
				{
					CallbackLogManager.Instance.Error(_source, "ZipOperation failed", ex, TelemetryStability.DsError);
					throw;
				}
			}
			finally
			{
				// Failures here are only logged, so they cannot replace an exception already
				// propagating from the work above.
				try
				{
					File.Delete(tmpDest);
				}
				catch (Exception ex)
				{
					CallbackLogManager.Instance.ErrorFormat(_source,
						"BUG: unable to delete temporary file {0} - Exception={1}", tmpDest, ex.ToString());
				}
			}
		}

		private void InternalCompress(Stream source, string dest, FileMetadata fileMetadata)
		{
			CallbackLogManager.Instance.DebugFormat(_source, "Encrypt the file and create the archive (file size={0})",
				SizeHelper.ToPrettySize(source.Length));

			// Content and metadata go into one archive, so the metadata can later be read without
			// extracting the content.
			ZipCryptoHelper.EncryptAndCompress(source, 
												XMLHelper.XMLSerialize(fileMetadata, false), 
												file_entry, 
												metadata_entry, 
												dest,
												_password);


			CallbackLogManager.Instance.DebugFormat(_source, "archive creation finished");
		}

		private void InternalDecompress(string source, string dest)
		{
			CallbackLogManager.Instance.DebugFormat(_source, "Uncompress and decrypt file/stream and metadata (size={0})",
				SizeHelper.ToPrettySize(source.Length));

			// Only the file entry is extracted, and the metadata stays inside the archive.
			ZipCryptoHelper.DecryptAndExtract(source, dest, file_entry, _password);

			CallbackLogManager.Instance.DebugFormat(_source, "archive uncompression finished");
		}

	}
}
