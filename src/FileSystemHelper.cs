/*
 * Static helpers for importing license files: they create a target directory, copy one source
 * directory's license file under a new parent, and overwrite an output file with given bytes.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
namespace Ixdalin.Licensing.Server
{
	internal class FileSystemHelper
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static string CreateLicDir(string basePath, bool bAppendGUID)
		{
			if (basePath == null)
			{
				throw new LicFilesImportException(LicFilesImportException.ExceptionState.ArgumentIsNullState);
			}
			string dirPath = basePath;
			if (bAppendGUID)
			{
				dirPath = Path.Combine(basePath, Guid.NewGuid().ToString());
			}
			// An existing directory is not reused; null tells the caller nothing was created.
			if (Directory.Exists(dirPath))
			{
				return null;
			}
			// Any creation failure is rethrown as the import exception's CanNotCreateDirectory
			// state, and the original exception is dropped.
			try
			{
				Directory.CreateDirectory(dirPath);
			}
			catch (Exception)
			{
				throw new LicFilesImportException(LicFilesImportException.ExceptionState.CanNotCreateDirectoryState);
			}
			return dirPath;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void CopyLicDirStructure(string srcDirPath, string parentDirPathForDestination)
		{
			if (srcDirPath == null || !Directory.Exists(srcDirPath))
			{
				throw new DirectoryNotFoundException(string.Concat(ExceptionsMessages.DIRECTORY_DOESNT_EXIST, srcDirPath ?? ExceptionsMessages.DEFAULT_DIRECTORY, ExceptionsMessages.DEFAULT_DIRECTORY));
			}
			if (parentDirPathForDestination == null || !Directory.Exists(parentDirPathForDestination))
			{
				throw new DirectoryNotFoundException(string.Concat(ExceptionsMessages.DIRECTORY_DOESNT_EXIST, parentDirPathForDestination ?? ExceptionsMessages.DEFAULT_DIRECTORY, ExceptionsMessages.DEFAULT_DIRECTORY));
			}
			// Only the text after the last separator is kept, so a source ending in lic gives a
			// lic folder under the parent; a trailing separator gives an empty name, and the
			// parent itself is used.
			string[] segments = srcDirPath.Split(new char[]
			{
				Path.DirectorySeparatorChar
			});
			string dirName = segments[segments.Length - 1];
			string path = Path.Combine(parentDirPathForDestination, dirName);
			Directory.CreateDirectory(path);
			// Only the license file is copied, and File.Copy without overwrite throws if that file
			// already exists at the target.
			File.Copy(Path.Combine(srcDirPath, LicFileLoader.licFileName), Path.Combine(path, LicFileLoader.licFileName));
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void WriteOutputFile(string fileName, byte[] data)
		{
			// Deleting first lets CreateNew succeed, since that mode fails when the file exists.
			if (File.Exists(fileName))
			{
				File.Delete(fileName);
			}
			FileStream fileStream = new FileStream(fileName, System.IO.FileMode.CreateNew);
			BinaryWriter binaryWriter = new BinaryWriter(fileStream);
			for (int i = 0; i < data.Length; i++)
			{
				binaryWriter.Write(data[i]);
			}
			binaryWriter.Close();
			fileStream.Close();
		}
	}
}
