/*
 * Serializable record holding a version, a flag, a URL and a download size.
 */
using System;

[Serializable]
public class PatchData
{
	public Version version;

	public bool versionPlus;

	public string URL;

	public long downloadSize;
}
