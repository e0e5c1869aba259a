/*
 * Appends timestamped diagnostic lines to a log under local application data, and saves page HTML
 * beside a text file holding reason, URL and title. Both methods share one lock; SavePage logs its
 * own failures through Write.
 */
using System; using System.IO; using System.Text; using System.Text.RegularExpressions;
namespace talrorix.Laws { internal static class LawDiagnostics { static readonly object Sync = new object();
 public static readonly string LogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "talrorix", "logs", "qavanin-law-page.log");
 public static readonly string PageDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "talrorix", "logs", "law-pages");
 /// <summary>
 /// Past 524288 bytes the log is renamed to .bak, replacing any earlier backup, so at most two log
 /// files exist; every exception is swallowed.
 /// </summary>
 public static void Write(string stage, Uri uri, string message) { try { lock (Sync) { Directory.CreateDirectory(Path.GetDirectoryName(LogPath)); if (File.Exists(LogPath) && new FileInfo(LogPath).Length > 524288) { string b = LogPath + ".bak"; if (File.Exists(b)) File.Delete(b); File.Move(LogPath, b); } File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + stage + "  " + (uri == null ? "-" : uri.AbsoluteUri) + "  " + message + Environment.NewLine, new UTF8Encoding(false)); } } catch (Exception) { } }
 /// <summary>
 /// Runs of characters outside letters, digits, underscore and hyphen become one hyphen and edge
 /// hyphens are trimmed, so "bad page!" yields "bad-page". Returns the HTML path, or an empty
 /// string on failure.
 /// </summary>
 public static string SavePage(string reason, long requestId, string finalUrl, string title, string html) { try { lock (Sync) { Directory.CreateDirectory(PageDirectory); string safe = Regex.Replace(reason ?? "page", "[^A-Za-z0-9_-]+", "-").Trim(new char[]{'-'}); string name = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + "-" + requestId + "-" + safe; string html_path = Path.Combine(PageDirectory, name + ".html"); string info_path = Path.Combine(PageDirectory, name + ".txt"); File.WriteAllText(html_path, html ?? string.Empty, new UTF8Encoding(false)); File.WriteAllText(info_path, "Reason: " + reason + Environment.NewLine + "FinalUrl: " + finalUrl + Environment.NewLine + "Title: " + title + Environment.NewLine, new UTF8Encoding(false)); return html_path; } } catch (Exception ex) { Write("SAVE_PAGE_FAILED", null, ex.GetType().Name + ": " + ex.Message); return string.Empty; } }
}}
