using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Scribe.Common.Models.AgenticCaptureWebAPI;
using Scribe.Common.Models.AgenticCaptureWebAPI.Actions;
using Scribe.Common.Models.AgenticCaptureWebAPI.Responses;
using Scribe.Common.Models.WebAPI;

namespace Scribe.Common.Services;

/// <summary>
/// Interface for the Scribe Agentic Capture WebAPI.
/// </summary>
public interface IScribeAgenticCaptureWebAPIService : IDisposable
{
  /// <summary>
  /// Default base address of the Agentic Capture backend, ending in a slash so relative paths can
  /// be appended.
  /// </summary>
  public const string DefaultBackendUrl = "https://agents.capture-backend.example/api/";
  
  /// <summary>
  /// The URL of the Agentic Capture backend.
  /// </summary>
  string BackendUrl { get; }
  
  /// <summary>
  /// Fetches an upload target for a whole action bundle; the response is later passed to PutBundle.
  /// </summary>
  Task<Result<BundlePresignResponse>> FetchBundleUploadUrl(ActionBundle bundle);

  /// <summary>
  /// Fetches the presigned URLs for updating to the presigned S3 endpoints.
  /// Each action to this endpoint will have an equivalent action in the response.
  /// </summary>
  Task<Result<PresignedUrlResponse>> FetchPresignedUrls(IList<AgenticCaptureAction> actions);

  /// <summary>
  /// Post a list of actions to the Agentic Capture API.
  /// </summary>
  Task<IList<Result<StreamDataResponse>>> PostActions(IList<AgenticCaptureAction> actions);
  
  /// <summary>
  /// Post a list of actions to the On-Premise Agentic Capture API, formally known as Cortex Agents.
  /// </summary>
  Task<IList<Result<SPSStreamDataResponse>>> PostSPSActions(IList<AgenticCaptureAction> actions);
  
  /// <summary>
  /// Posts an action bundle to the on-premise API.
  /// </summary>
  Task<Result<BundleAcceptanceResponse>> PostSPSBundle(ActionBundle bundle);

  /// <summary>
  /// Uploads the bundle to the target returned by FetchBundleUploadUrl, so that call must succeed
  /// first.
  /// </summary>
  Task<Result<StreamDataResponse>> PutBundle(ActionBundle bundle, BundlePresignResponse upload);
}
