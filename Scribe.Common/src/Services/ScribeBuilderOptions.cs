using System;
using System.Net.Http;
using Scribe.Common.Events;
using Scribe.Common.Models;
using Scribe.Common.Models.WebAPI.Scribe;
using Scribe.Common.Models.WebAPI.Scribe.Actions;

namespace Scribe.Common.Services;

/// <summary>
/// Options for constructing a Scribe builder.
/// </summary>
public class ScribeBuilderOptions
{
    /// <summary>
    /// Gets whether Scribe is transcribing audio.
    /// </summary>
    public bool IsTranscribingAudio { get; set; }

    /// <summary>
    /// Gets the identifier of a record-before action in the Scribe.
    /// </summary>
    public Guid? RecordBeforeActionID { get; set; }

    /// <summary>
    /// Gets a Scribe that has been recovered.
    /// </summary>
    public Models.WebAPI.Scribe.Scribe RecoveredScribe { get; set; }

    /// <summary>
    /// Gets a Scribe identifier. This value will be <c>null</c> for new Scribes that have not been uploaded.
    /// </summary>
    public Guid? ScribeID { get; set; }

    /// <summary>
    /// Gets the capture source used by the Scribe.
    /// </summary>
    public CaptureSource CaptureSource { get; set; }
}
