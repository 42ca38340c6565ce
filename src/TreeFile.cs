/*
 * Maps relative paths to FileMetadata, built by parsing bracketed metadata lines, from a list, by
 * copying another tree, or by hashing a directory on disk. GetUpdateMeta and GetDeleteMeta are
 * called on the older tree with the newer one as argument, giving the entries to send and to
 * remove; GetSize totals file bytes.
 */
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

public class TreeFile {
	//******************************************************************
	// VARIABLES
	public Dictionary<string, FileMetadata> files = new Dictionary<string, FileMetadata>();
	
	//******************************************************************
	// METHODS
	public TreeFile(string metaContent) {
		// Each line reads "[size YYYY-MM-DD HH:MM:SS±ZZZZ optional 64-hex checksum]", two spaces,
		// then the path with an optional trailing type mark from * / = |; lines that don't match
		// are skipped.
		Regex rx = new Regex(@"^\[\s{0,}(?'size'\d+)\s(?'year'\d{4})\-(?'month'\d{2})\-(?'day'\d{2})\s(?'hour'\d{2})\:(?'minute'\d{2})\:(?'second'\d{2})(?'timezone'[\+\-][0-9]{4})\s*(?'checksum'[0-9a-f]{64})?\]\s{2}(?'path'.*?)(?'type'[*/=|]?)$", RegexOptions.Multiline);
		foreach (Match match in rx.Matches(metaContent)) {
			GroupCollection data = match.Groups;
			// If building the dated entry throws, the raw fields are logged and the entry is
			// rebuilt without its date parts.
			try {
				files.Add(data["path"].Value, new FileMetadata(data["path"].Value, data["type"].Value, data["year"].Value, data["month"].Value, data["day"].Value, data["hour"].Value, data["minute"].Value, data["second"].Value, data["timezone"].Value, data["checksum"].Value, data["size"].Value));
			} catch(Exception e) {
				Debug.LogException(e);
				Debug.Log("Building FileMetadata entry from raw data: "+string.Join(" | ", data["path"].Value, data["type"].Value, data["year"].Value, data["month"].Value, data["day"].Value, data["hour"].Value, data["minute"].Value, data["second"].Value, data["timezone"].Value, data["checksum"].Value, data["size"].Value));
				files.Add(data["path"].Value, new FileMetadata(data["path"].Value, data["type"].Value, data["checksum"].Value, data["size"].Value));
			}
		}
	}
	
	public TreeFile(List<FileMetadata> files) {
		foreach (FileMetadata fm in files) {
			this.files.Add(fm.relativePath, fm);
		}
	}
	
	private TreeFile() {}
	
	public TreeFile(TreeFile other) {
		// A new dictionary, so adding or removing paths here leaves the source tree unchanged.
		files = new Dictionary<string, FileMetadata>(other.files);
	}

	public TreeFile (DirectoryInfo dir, string treeFileIgnore = null) {
		if (!dir.Exists) {
			throw new DirectoryNotFoundException("Source directory does not exist or could not be found: " + dir.FullName);
		}
		
		files = new Dictionary<string, FileMetadata>();

		// Paths are made relative to dir, and a file whose relative path equals treeFileIgnore is
		// left out.
		RecursiveScan(dir, dir, ref treeFileIgnore);
	}
	
	public TreeFile GetUpdateMeta (TreeFile newBuildMeta) {
		TreeFile updateMeta = new TreeFile();
		
		foreach (FileMetadata refMD in newBuildMeta.files.Values) {
			// Directories are always copied into the result, changed or not.
			if (refMD.type == FileMetadata.Type.Directory) {
				updateMeta.files.Add(refMD.relativePath, refMD);
				continue;
			}
			
			// Adds any file/directory that has changed since last meta build (date) or whose checksum have been changed
			if (!files.ContainsKey(refMD.relativePath) || ((files[refMD.relativePath].checksum == null || refMD.checksum == null) && files[refMD.relativePath].date < refMD.date || files[refMD.relativePath].checksum != refMD.checksum)) {
				updateMeta.files.Add(refMD.relativePath, refMD);
			}
		}

		return updateMeta;
	}

	public TreeFile GetDeleteMeta (TreeFile newBuildMeta) {
		TreeFile deleteMeta = new TreeFile();

		foreach (FileMetadata refMD in files.Values) {
			// Every old directory is listed, but only those files absent from the new tree.
			if (refMD.type == FileMetadata.Type.Directory) {
				deleteMeta.files.Add(refMD.relativePath, refMD);
				continue;
			}

			if (!newBuildMeta.files.ContainsKey(refMD.relativePath)) {
				deleteMeta.files.Add(refMD.relativePath, refMD);
			}
		}

		return deleteMeta;
	}

	public long GetSize() {
		long size = 0;

		foreach (FileMetadata fmd in files.Values) {
			// Skip size counting for directories, the size is informative only
			if (fmd.type == FileMetadata.Type.Directory) continue;

			size += fmd.bytes;
		}

		return size;
	}
	
	public override string ToString() {
		return string.Join("\n", files.Values);
	}

	void RecursiveScan (DirectoryInfo scanDir, DirectoryInfo dir, ref string treeFileIgnore) {
		long localSize = 0;

		// Relative paths swap the root's full name for "." and backslashes for "/": with root
		// C:\build, C:\build\data\a.bin becomes ./data/a.bin and the root becomes ".". The
		// directory starts at 0 bytes.
		files.Add(scanDir.FullName.Replace(dir.FullName, ".").Replace("\\", "/"), new FileMetadata(scanDir.FullName.Replace(dir.FullName, ".").Replace("\\", "/"), FileMetadata.Type.Directory, scanDir.LastWriteTimeUtc, null, 0));
		foreach (DirectoryInfo di in scanDir.GetDirectories()) {
			RecursiveScan(di, dir, ref treeFileIgnore);

			// The subdirectory's total is read only after its own recursive scan has stored it.
			localSize += files[di.FullName.Replace(dir.FullName, ".").Replace("\\", "/")].bytes;
		}
		foreach (FileInfo fi in scanDir.GetFiles()) {
			if (treeFileIgnore == null || !(fi.FullName.Replace(dir.FullName, ".").Replace("\\", "/") == treeFileIgnore)) {
				// Hash current file content into Sha256 value
				string hash;
				using(FileStream fs = fi.OpenRead())
				using(SHA256 sha256 = SHA256.Create()) {
					hash = ByteArrayToString(sha256.ComputeHash(fs)).ToLower();
				}

				files.Add(fi.FullName.Replace(dir.FullName, ".").Replace("\\", "/"), new FileMetadata(fi.FullName.Replace(dir.FullName, ".").Replace("\\", "/"), FileMetadata.Type.Executable, fi.LastWriteTimeUtc, hash, fi.Length));

				localSize += fi.Length;
			}
		}

		// The directory's size becomes the sum of its files and nested directories.
		files[scanDir.FullName.Replace(dir.FullName, ".").Replace("\\", "/")].bytes = localSize;
	}
	internal static string ByteArrayToString(byte[] ba) {
		StringBuilder hex = new StringBuilder(ba.Length * 2);
		foreach (byte b in ba) {
			// Two lowercase hex digits per byte, so byte 0x0A becomes "0a" and a 32-byte SHA-256
			// digest yields the 64 characters the parser's checksum group expects.
			hex.AppendFormat("{0:x2}", b);
		}
		return hex.ToString();
	}
}
