/*
 * Hashes a directory tree as one stream: a walk first queues every file found and records each
 * included directory path, then a StreamConcatenator pulls streams from GetNextStream and the hash
 * provider digests them as one input. The queued files come first, in walk order, followed by one
 * in-memory stream holding the directory listing, so both file contents and tree layout affect the
 * result. Reparse points and configured excluded directories are left out of the listing. Each
 * instance computes once, and Hash throws on a second call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Elderen;
using Elderen.Diagnostics;
using Zendedex.Agent.Common.Security.Cryptography;
using Zendedex.NETStandardShim;

namespace Zendedex.Agent.FileInventory.DirectoryHashing
{
	internal class DirectoryHasher : IConcatenationStreamProvider
	{
		private readonly string _rootDirectory;

		private readonly IList<string> _excludedRelativeDirectories;

		private readonly IHashAlgorithmProvider _hashAlgorithmProvider;

		/// <summary>
		/// Filled by PreTraverseSubTree and drained by GetNextStream; it must be filled before the
		/// concatenator reads, or only the listing is hashed.
		/// </summary>
		private readonly Queue<string> _filesToHash = new Queue<string>();

		private readonly StringBuilder _allIncludedPathsInSubTree = new StringBuilder();

		/// <summary>
		/// Set after the listing stream is handed out so the next GetNextStream returns null, which
		/// ends the concatenated input.
		/// </summary>
		private bool _allDone;

		private bool _hashed;

		public DirectoryHasher(string rootDirectory, IHashAlgorithmProvider hashAlgorithmProvider, IEnumerable<string> excludedRelativeDirectories)
		{
			if (string.IsNullOrWhiteSpace(rootDirectory))
			{
				throw new ArgumentNullException("rootDirectory");
			}
			if (!Directory.Exists(rootDirectory))
			{
				throw new DirectoryNotFoundException(rootDirectory);
			}
			this._hashAlgorithmProvider = (hashAlgorithmProvider ?? throw new ArgumentNullException("hashAlgorithmProvider"));
			this._rootDirectory = rootDirectory;
			this._excludedRelativeDirectories = ((excludedRelativeDirectories == null) ? new List<string>() : excludedRelativeDirectories.ToList());
		}

		public static IDictionary<Guid, string> HashDirectory(string rootDirectory, IHashAlgorithmProvider hashAlgorithmProvider, IEnumerable<string> excludedRelativeDirectories = null)
		{
			return new DirectoryHasher(rootDirectory, hashAlgorithmProvider, excludedRelativeDirectories).Hash();
		}

		public IDictionary<Guid, string> Hash()
		{
			if (this._hashed)
			{
				throw new InvalidOperationException("The hash was already calculated. To recalculate the hash use a new instance of DirectoryHasher.");
			}
			Logger.Verbose("Hashing directory \"{0}\"", this._rootDirectory);
			// Set before the work starts, so even a failed run leaves the instance unusable for
			// another Hash call.
			this._hashed = true;
			return Utility.Monitoring.LogFunctionTimeInMilliseconds("Hashing directory " + this._rootDirectory + ".", () =>
			{
				this.PreTraverseSubTree();
				using (StreamConcatenator streamConcatenator = new StreamConcatenator(this))
				{
					return this._hashAlgorithmProvider.GetAllHashesForStream(streamConcatenator);
				}
			});
		}

		private void PreTraverseSubTree()
		{
			Utility.FileSystem.NavigateDirectory(this._rootDirectory, dir =>
			{
				if (Utility.FileSystem.IsReparsePoint(dir))
				{
					Logger.Verbose("Skipping " + dir + " in PreTraverseSubTree because it's a symlink!");
					return false;
				}
				if (!this.IncludeDirectory(dir))
				{
					return false;
				}
				this._allIncludedPathsInSubTree.AppendLine(dir);
				return true;
			}, file =>
			{
				this._filesToHash.Enqueue(file);
			});
		}

		private bool IncludeDirectory(string directory)
		{
			foreach (string excludedRelativeDirectory in this._excludedRelativeDirectories)
			{
				string excludedDirectory = Path.Combine(this._rootDirectory, excludedRelativeDirectory);
				// Full paths are compared ordinally, so letter case must match: with root /data
				// and excluded "cache", /data/cache is skipped but /data/Cache is not.
				if (Path.GetFullPath(directory).Equals(Path.GetFullPath(excludedDirectory), StringComparison.Ordinal))
				{
					return false;
				}
			}
			return true;
		}

		public Stream GetNextStream()
		{
			if (this._allDone)
			{
				return null;
			}
			if (this._filesToHash.Count > 0)
			{
				return File.Open(this._filesToHash.Dequeue(), FileMode.Open, FileAccess.Read, FileShare.Read);
			}
			// A StreamWriter over a Stream writes UTF-8 without a byte order mark; the Flush and
			// the rewind let the reader start at the first byte.
			MemoryStream memoryStream = new MemoryStream();
			StreamWriter streamWriter = new StreamWriter(memoryStream);
			streamWriter.Write(this._allIncludedPathsInSubTree.ToString());
			streamWriter.Flush();
			memoryStream.Position = 0L;
			this._allDone = true;
			return memoryStream;
		}
	}
}
