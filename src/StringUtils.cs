using System;

public static class StringUtils {
    public static bool IsNullEmptyOrWhiteSpace(string content) {
        if (string.IsNullOrEmpty(content))
            return true;

        return string.IsNullOrEmpty(TrimFull(content));
    }

    public static string TrimFull(this String source) {
        // Also strips byte-order marks and zero-width spaces, which Trim keeps, again until
        // neither trim takes anything, so spaces between them go too.
        var trimmed = source.Trim().Trim('\uFEFF', '\u200B');
        return trimmed.Length == source.Length ? trimmed : TrimFull(trimmed);
    }

}
