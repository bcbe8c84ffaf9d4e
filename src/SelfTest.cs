/*
 * The --self-test switch: checks the rules that the code's own comments give as examples against
 * the real code, prints each check that fails and returns 0 when all pass, else 1. It touches no
 * file of the user's and no network: every download below is refused before a request is made.
 */
using System.Net;

namespace NorvaNo;

/// <summary>
/// Each check runs in order from Run, and a failure is counted rather than thrown, so one broken
/// rule never hides the checks after it.
/// </summary>
internal static class SelfTest
{
    public static int Run()
    {
        // This counts the failed checks, and the exit code at the end depends only on whether it
        // is still zero.
        var failed = 0;
        // A rule that throws counts as failed, and the exception's type and message are added to
        // the printed name. Passing checks print nothing.
        void Check(string name, Func<bool> rule)
        {
            bool passed;
            try { passed = rule(); }
            catch (Exception exception) { passed = false; name += " (" + exception.GetType().Name + ": " + exception.Message + ")"; }
            if (passed) return;
            failed++;
            Console.Error.WriteLine("Self-test failed: " + name);
        }
        // This is true only when the action throws TException. Returning normally gives false, and
        // any other exception escapes to Check, which reports it as a failure with its type.
        bool Throws<TException>(Action action) where TException : Exception
        {
            try { action(); return false; }
            catch (TException) { return true; }
        }

        // 1921 rounds up to the next multiple of 16, which is 1936. The 15 extra pixels split as 7
        // left and 8 right, and 768 is already 48 × 16, so top and bottom trim nothing.
        Check("EdgeTrimDescription(1921, 768)", () => Runner.EdgeTrimDescription(1921, 768) ==
            "Generate at 1936 × 768; trim 7 px left, 8 px right, 0 px top and 0 px bottom to deliver 1921 × 768.");
        // When both sides are multiples of 16, nothing is trimmed and the description is empty.
        Check("EdgeTrimDescription of multiples of 16", () => Runner.EdgeTrimDescription(1920, 1088) == "");
        // 7680 × 7680 is 58,982,400 pixels and must be refused with the dimensions message. 7680 ×
        // 4320, at 33,177,600 pixels, passes, so the area limit lies between them.
        Check("Validate refuses 7680 × 7680 by area", () =>
        {
            try { Runner.Validate(new Settings { Site = "https://example.com", Width = 7680, Height = 7680 }); return false; }
            catch (InvalidOperationException exception) { return exception.Message.StartsWith("Choose supported dimensions", StringComparison.Ordinal); }
        });
        Check("Validate accepts 7680 × 4320", () =>
        {
            Runner.Validate(new Settings { Site = "https://example.com", Width = 7680, Height = 4320 });
            return true;
        });
        // With status 429, the code alone decides, whatever the message says.
        Check("IsAccountImageLimit with its code", () => new ApiException(429, "Any wording.", null, "account_image_limit").IsAccountImageLimit);
        Check("IsAccountImageLimit with the fixed wording and no code", () =>
            new ApiException(429, "Your storage limit is 20 images, including sizes. Remove an image before creating another.").IsAccountImageLimit);
        // The number in the wording must match exactly. Another code overrides matching wording,
        // and the code counts only with status 429.
        Check("IsAccountImageLimit refuses a leading zero, another code and another status", () =>
            !new ApiException(429, "Your storage limit is 020 images, including sizes. Remove an image before creating another.").IsAccountImageLimit &&
            !new ApiException(429, "Your storage limit is 20 images, including sizes. Remove an image before creating another.", null, "rate_limited").IsAccountImageLimit &&
            !new ApiException(403, "Any wording.", null, "account_image_limit").IsAccountImageLimit);
        Check("Model.ToString", () => new Model("m", "Fast", "openai", [], true, "openai", false, "2 credits").ToString() == "Fast — 2 credits");
        // Chunks declares no length, so ReadBounded must count bytes as they arrive. 4194000 + 500
        // = 4194500 passes the 4194304 limit and must throw InvalidDataException.
        Check("ReadBounded refuses a 500-byte chunk after 4194000 bytes", () =>
            Throws<InvalidDataException>(() => CosmosApi.ReadBounded(new Chunks(4194000, 500), 4194304, CancellationToken.None).GetAwaiter().GetResult()));
        // 4194000 + 304 is exactly 4194304, so a body at the limit is kept.
        Check("ReadBounded keeps a body of exactly the limit", () =>
            CosmosApi.ReadBounded(new Chunks(4194000, 304), 4194304, CancellationToken.None).GetAwaiter().GetResult().Length == 4194304);

        // With empty secrets, no credentials go with any request, and every Download below must
        // throw before one is sent.
        using var api = new CosmosApi("https://example.com", new Secrets());
        // A fresh GUID is used, since an ID that is not a GUID is refused on its own.
        var id = Guid.NewGuid().ToString();
        // This is true only when Download throws InvalidDataException for a wallpaper with this
        // status and address. ownedDraftId names the draft the caller owns.
        bool Refused(string status, string address, string? ownedDraftId = null) =>
            Throws<InvalidDataException>(() => api.Download(new Wallpaper(id, id, 1, 1, status, address, address, "", "", null),
                CancellationToken.None, ownedDraftId).GetAwaiter().GetResult());
        // This is a draft address on an S3 host, with the wallpaper's ID in the path and a
        // signature in the query. Each draft check below alters one part of it.
        var draft = $"https://bucket.s3.us-east-1.amazonaws.com/drafts/{id}/wallpaper.jpg?X-Amz-Signature=abc";
        Check("Download refuses an ID that is not a GUID", () =>
            Throws<InvalidDataException>(() => api.Download(new Wallpaper("1", "1", 1, 1, "published", "/images/1/wallpaper.jpg", "", "", ""),
                CancellationToken.None).GetAwaiter().GetResult()));
        // A published image must come from the website's own host and the path
        // /images/{id}/wallpaper.jpg, and a draft status cannot use that published path.
        Check("Download refuses a published image on another host or path", () =>
            Refused("published", $"https://other.example/images/{id}/wallpaper.jpg") && Refused("published", $"/images/{id}/other.jpg") &&
            Refused("draft", $"/images/{id}/wallpaper.jpg"));
        Check("Download refuses plain http and user info", () =>
            Refused("published", $"http://example.com/images/{id}/wallpaper.jpg") && Refused("published", $"https://user@example.com/images/{id}/wallpaper.jpg"));
        // A draft needs the caller's own draft ID, an X-Amz-Signature query, no explicit port and
        // the S3 host. Each call below breaks one of these.
        Check("Download refuses a draft that is not the caller's own or not signed", () =>
            Refused("draft", draft) && Refused("draft", draft, Guid.NewGuid().ToString()) &&
            Refused("draft", draft.Replace("X-Amz-Signature", "X-Amz-Date"), id) &&
            Refused("draft", draft.Replace(".amazonaws.com", ".amazonaws.com:8443"), id) &&
            Refused("draft", draft.Replace("bucket.s3.", "bucket.example."), id));

        // Only a full pass prints to standard output; failures were already written to standard
        // error.
        if (failed == 0) Console.WriteLine("Self-test passed.");
        return failed == 0 ? 0 : 1;
    }

    /// <summary>
    /// A body sent in chunks with no declared length, as a chunked response is.
    /// </summary>
    private sealed class Chunks(params int[] sizes) : HttpContent
    {
        /// <summary>
        /// Each chunk is written in order as zero bytes, so the body length is the sum of the
        /// sizes.
        /// </summary>
        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        {
            foreach (var size in sizes) await stream.WriteAsync(new byte[size]);
        }

        /// <summary>
        /// Returning false leaves the content with no known length, so a reader cannot refuse it up
        /// front and must count instead.
        /// </summary>
        protected override bool TryComputeLength(out long length)
        {
            length = 0;
            return false;
        }
    }
}
