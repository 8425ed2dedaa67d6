namespace MelveVo.Plugin.Misc.Mintsoft.Api;

/// <summary>
/// Represents the answer to a Mintsoft API request
/// </summary>
/// <typeparam name="T">Type of the returned data</typeparam>
public class MintsoftResponse<T>
{
    #region Properties

    /// <summary>
    /// Gets or sets a value indicating whether the request succeeded
    /// </summary>
    public bool IsSuccess { get; set; }

    /// <summary>
    /// Gets or sets the readable error (HTTP status and Mintsoft's message)
    /// </summary>
    public string Error { get; set; }

    /// <summary>
    /// Gets or sets the returned data
    /// </summary>
    public T Data { get; set; }

    /// <summary>
    /// Gets or sets the HTTP status code; 0 when no answer came
    /// </summary>
    public int StatusCode { get; set; }

    /// <summary>
    /// Gets or sets the request method, URL and body (secrets masked)
    /// </summary>
    public string Request { get; set; }

    /// <summary>
    /// Gets or sets the response body (secrets masked)
    /// </summary>
    public string Response { get; set; }

    #endregion

    #region Methods

    /// <summary>
    /// Formats the request and the response for the log
    /// </summary>
    /// <returns>Request and response text, bodies cut at the maximum logged length</returns>
    public string FormatDetails()
    {
        static string Cut(string text) => text?.Length > MintsoftDefaults.MaxLoggedBodyLength
            ? text[..MintsoftDefaults.MaxLoggedBodyLength] + "..."
            : text;

        var status = StatusCode == 0 ? "no answer (" + Error + ")" : StatusCode.ToString();

        return $"Request: {Cut(Request)}{Environment.NewLine}Response: {status}{Environment.NewLine}{Cut(Response)}";
    }

    /// <summary>
    /// Copies the outcome (without the data) into a response of another data type
    /// </summary>
    /// <typeparam name="TOther">Type of the data</typeparam>
    /// <returns>Response</returns>
    public MintsoftResponse<TOther> As<TOther>()
    {
        return new MintsoftResponse<TOther> { IsSuccess = IsSuccess, Error = Error, StatusCode = StatusCode, Request = Request, Response = Response };
    }

    #endregion
}
