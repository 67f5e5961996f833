/*
 * Checks an install before it happens, and every failure surfaces as an IOException with a
 * user-facing message. SafePath requires a rooted path, none of whose existing components is a
 * reparse point. Verify turns a UTF-8 JSON manifest into a SetupRelease and rejects it unless it
 * has a version, a 64-hex-digit hash and a positive size. Prepare hashes the downloaded zip with
 * SHA-256 against that hash, then extracts it into the cache folder and requires
 * RALBETO.Updater.exe there.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

internal sealed class SetupRelease {
  public string Version { get; set; }
  public string Hash { get; set; }
  public long Size { get; set; }
}

internal static class SetupSecurity {
  internal static void SafePath(string path) {
    if (!Path.IsPathRooted(path)) throw new IOException("安装路径必须是完整路径。");
    // Climbs toward the root until GetDirectoryName returns null past it. Components that don't
    // exist yet are skipped, so a not-yet-created install folder passes when its existing
    // ancestors aren't links.
    for (var current = path; current != null; current = Path.GetDirectoryName(current)) {
      if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new IOException("安装路径不能经过符号链接或目录联接：" + current);
    }
  }

  internal static SetupRelease Verify(byte[] manifest) {
    SetupRelease release;
    try {
      release = new JavaScriptSerializer().Deserialize<SetupRelease>(Encoding.UTF8.GetString(manifest));
    } catch (Exception) {
      throw new IOException("无法读取发布信息。");
    }
    // 64 hex digits is SHA-256 as text. Size is only required to be positive and is never compared
    // with the downloaded file.
    if (release == null || string.IsNullOrWhiteSpace(release.Version) || release.Hash == null || release.Hash.Length != 64 || !release.Hash.All(Uri.IsHexDigit) || release.Size <= 0) throw new IOException("发布信息不完整或无效。");
    return release;
  }

  internal static void Prepare(string zip, string cache, SetupRelease release) {
    using (var sha = SHA256.Create())
    using (var stream = File.OpenRead(zip)) {
      // BitConverter yields uppercase pairs joined by dashes. Stripping the dashes and comparing
      // case-insensitively lets a lowercase manifest hash match.
      if (!string.Equals(BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""), release.Hash, StringComparison.OrdinalIgnoreCase)) throw new IOException("安装包校验失败，文件可能已损坏或被篡改。");
      // Hashing consumed the stream, so it is rewound to let ZipArchive extract the very bytes
      // that were checked.
      stream.Position = 0;
      using (var archive = new ZipArchive(stream)) archive.ExtractToDirectory(cache);
    }
    if (!File.Exists(Path.Combine(cache, "RALBETO.Updater.exe"))) throw new IOException("安装包中缺少 RALBETO.Updater.exe。");
  }
}
