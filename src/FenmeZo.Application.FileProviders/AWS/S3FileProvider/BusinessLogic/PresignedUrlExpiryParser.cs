/*
 * Reads how long a presigned link stays valid from its X-Amz-Expires query value, in seconds. It
 * returns null when the link is not absolute, or when the value is missing, not a number or not
 * positive.
 */
namespace FenmeZo.Application.FileProviders.AWS.S3FileProvider.BusinessLogic;

using System;
using System.Web;

public static class PresignedUrlExpiryParser
{
    public static TimeSpan? GetExpiry(string presignedUrl)
    {
        if (!Uri.TryCreate(presignedUrl, UriKind.Absolute, out var uri))
        {
            return null;
        }

        var expiresValue = HttpUtility.ParseQueryString(uri.Query)["X-Amz-Expires"];
        if (!int.TryParse(expiresValue, out var seconds) || seconds <= 0)
        {
            return null;
        }

        // For example, "X-Amz-Expires=900" gives 15 minutes.
        return TimeSpan.FromSeconds(seconds);
    }
}
