/*
 * Formats the first n bytes as uppercase two-digit hex pairs separated by spaces.
 */
using System.Text;
namespace ErvCollector.Http;
internal static class HexFormat { public static string Bytes(byte[] d, int n) { var sb = new StringBuilder(n * 3); for (int i = 0; i < n; i++) { if (i > 0) sb.Append(' '); sb.Append(d[i].ToString("X2")); } return sb.ToString(); } }
