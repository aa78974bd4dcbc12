using System.Text;

namespace LittleUpdaterTool.Abstract.Extensions;

public static class StringExtensions
{
    /// <summary>
    /// A fresh UTF-8 stream of the text, positioned at its start.
    /// </summary>
    public static Stream ToStream(this string text) => new MemoryStream(Encoding.UTF8.GetBytes(text));
}
