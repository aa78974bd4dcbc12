/*
 * Declares parsing job configuration text from a TextReader into a JobConfiguration.
 */
using System.IO;
using LittleUpdaterTool.Avalonia.Core;

namespace LittleUpdaterTool.Avalonia.Services;

public interface ITextReaderToJobConfiguration
{
    JobConfiguration ConvertStringToJobConfiguraton(TextReader raw);
}
