using System.Net.Http.Headers;
using Scribe.Common.Extensions;
using Scribe.Common.Models;
using Scribe.Common.Models.AgenticCaptureWebAPI;
using Scribe.Common.Models.AgenticCaptureWebAPI.Actions;
using Scribe.Common.Models.AgenticCaptureWebAPI.Requests;
using Scribe.Common.Models.AgenticCaptureWebAPI.Responses;
using Scribe.Common.Models.WebAPI;
using Scribe.Common.Utilities;

namespace Scribe.Common.Services;

/// <summary>
/// The agentic-capture API over HTTP, at Settings.SingleTenantUrls.AgenticCaptureUrl or the
/// default address.
/// </summary>
public class ScribeAgenticCaptureWebAPIService : IScribeAgenticCaptureWebAPIService
{
    private readonly HttpClient client = HttpClientUtilities.CreateClientWithProxy("AgenticCapture");

    public string BackendUrl => Settings.Instance.SingleTenantUrls?.AgenticCaptureUrl ?? IScribeAgenticCaptureWebAPIService.DefaultBackendUrl;

    public void Dispose() => client.Dispose();

    public Task<Result<BundlePresignResponse>> FetchBundleUploadUrl(ActionBundle bundle) =>
        Post<BundlePresignResponse>("v1/bundles/presign/", new BundlePresignRequest(bundle, bundle.IsReconcileRequired));

    public Task<Result<PresignedUrlResponse>> FetchPresignedUrls(IList<AgenticCaptureAction> actions) =>
        Post<PresignedUrlResponse>("v1/actions/presign/", new PresignedUrlRequest(actions));

    /// <summary>
    /// Sends the actions in payloads of the client-control size, one result per payload.
    /// </summary>
    public async Task<IList<Result<StreamDataResponse>>> PostActions(IList<AgenticCaptureAction> actions)
    {
        var results = new List<Result<StreamDataResponse>>();

        foreach (var payload in actions.Chunk(Math.Max(1, ApplicationState.ClientControl.AgenticCaptureUploadMaxActionsPerPayload)))
        {
            results.Add(await Post<StreamDataResponse>("v1/actions/", new StreamDataRequest(payload)));
        }

        return results;
    }

    /// <summary>
    /// Sends each action on its own, one result per action.
    /// </summary>
    public async Task<IList<Result<SPSStreamDataResponse>>> PostSPSActions(IList<AgenticCaptureAction> actions)
    {
        var results = new List<Result<SPSStreamDataResponse>>();

        foreach (var action in actions)
        {
            results.Add(await Post<SPSStreamDataResponse>("v1/sps/actions/", new SPSStreamDataRequest(action)));
        }

        return results;
    }

    /// <summary>
    /// Sends the bundle file itself, byte for byte.
    /// </summary>
    public Task<Result<BundleAcceptanceResponse>> PostSPSBundle(ActionBundle bundle) =>
        ScribeWebAPIService.Send<BundleAcceptanceResponse>(client, HttpMethod.Post, BackendUrl + "v1/sps/bundles/", () => JsonBytes(bundle.Content), "v1/sps/bundles/");

    /// <summary>
    /// PUTs the bundle's bytes to the signed URL with the headers the presign asked for. A bundle
    /// the presign reported as already uploaded is not sent again.
    /// </summary>
    public async Task<Result<StreamDataResponse>> PutBundle(ActionBundle bundle, BundlePresignResponse upload)
    {
        if (upload.Status == BundlePresignResponse.StatusAlreadyUploaded)
        {
            return Result<StreamDataResponse>.Success(new StreamDataResponse());
        }

        if (upload.Status != BundlePresignResponse.StatusUploadRequired || string.IsNullOrEmpty(upload.SignedUrl))
        {
            return Result<StreamDataResponse>.Failure(Error.FromString($"The presign gave no upload target (status {upload.Status})."));
        }

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Put, upload.SignedUrl) { Content = JsonBytes(bundle.Content) };

            foreach (var header in upload.RequiredHeaders ?? [])
            {
                if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value))
                {
                    request.Content.Headers.Remove(header.Key);
                    request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }

            // The signed URL carries its own authorization, so no token is sent.
            using var response = await client.SendAsync(request);

            return response.IsSuccessStatusCode
                ? Result<StreamDataResponse>.Success(new StreamDataResponse())
                : Result<StreamDataResponse>.Failure(Error.FromHttpResponseMessage(response));
        }
        catch (Exception exception)
        {
            LoggingService.Instance.Warning("The bundle upload failed.", exception);

            return Result<StreamDataResponse>.Failure(Error.FromException(exception));
        }
    }

    private static ByteArrayContent JsonBytes(byte[] bytes)
    {
        var content = new ByteArrayContent(bytes);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

        return content;
    }

    private Task<Result<T>> Post<T>(string path, object body) =>
        ScribeWebAPIService.Send<T>(client, HttpMethod.Post, BackendUrl + path, () => HttpClientUtilities.CreateJsonContent(body.Serialize(false)), path);
}
