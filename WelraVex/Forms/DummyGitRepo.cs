/*
 * Creates a throwaway Git repository in the temp directory so Git config can be read through it,
 * such as the global http.proxy setting, and deletes the directory when disposed.
 */
using System;
using System.IO;
using LibGit2Sharp;
using WelraVex.Utils;

namespace WelraVex.Forms
{
	internal class DummyGitRepo: IDisposable
	{
		readonly string path;
		public Repository Repo { get; }
		public DummyGitRepo()
		{
			path = Path.Combine(Common.TempDir, "gitSettings-" + Common.Base64Encode(DateTime.Now.ToString()));
			Repository.Init(path);
			Repo = new Repository(path);
		}

		public void Dispose()
		{
			Repo.Dispose();
			if (Directory.Exists(path))
			{
				DirectoryHelper.DeleteDirectory(path);
			}

			if (Directory.Exists(path))
			{
				DirectoryHelper.DeleteDirectory2(path);
			}
		}

		public bool TryGetGlobalProxy(out Uri uri)
		{
			// Returns false when the setting is missing or is not an absolute URI.
			return Uri.TryCreate(Repo.Config.Get<string>("http.proxy", ConfigurationLevel.Global)?.Value, UriKind.Absolute, out uri);
		}
	}
}
