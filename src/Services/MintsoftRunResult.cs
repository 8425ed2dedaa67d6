using System.Collections.Generic;

namespace MelveVo.Plugin.Misc.Mintsoft.Services;

/// <summary>
/// Result of a batch upload run
/// </summary>
public class MintsoftRunResult
{
    /// <summary>Gets whether a run was already active</summary>
    public bool IsBusy { get; set; }

    /// <summary>Gets the number of records processed</summary>
    public int Processed { get; set; }

    /// <summary>Gets the number of successful uploads</summary>
    public int Succeeded { get; set; }

    /// <summary>Gets the number of failed uploads</summary>
    public int Failed { get; set; }

    /// <summary>Gets the number of skipped records</summary>
    public int Skipped { get; set; }

    /// <summary>Gets the list of errors</summary>
    public IList<string> Errors { get; } = new List<string>();
}
