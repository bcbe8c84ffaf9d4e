/*
 * Holds a failed service call's status, optional request id and error code, and tells whether the
 * failure means the account's image storage limit was reached.
 */
using System;
using System.Text.RegularExpressions;

namespace NorvaNo;

internal sealed class ApiException : Exception
{
    public ApiException(int status, string message, string? requestId = null, string? code = null) : base(message)
    {
        Status = status;
        RequestId = requestId;
        Code = code;
    }

    public int Status { get; }
    public string? RequestId { get; }
    public string? Code { get; }

    internal static bool IsLegacyStorageMessage(string message) =>
        Regex.IsMatch(message, @"\AYour storage limit is [1-9][0-9]* images, including sizes\. Remove an image before creating another\.\z");

    /// <summary>
    /// Only status 429 counts. With no code, the whole message must match the fixed limit wording
    /// with a positive count without leading zeros.
    /// </summary>
    public bool IsAccountImageLimit => Status == 429 && (Code == "account_image_limit" || (Code is null && IsLegacyStorageMessage(Message)));
}
