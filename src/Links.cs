using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Lanlafen
{
    public static class Links
    {
        // الروابط الخارجية المسموح فتحها خارج البرنامج: https وروابط الاتصال/البريد/
        // واتساب/الخرائط. أي مخطط آخر (مثل `file:` و`ms-*`) لا يُسلّم للنظام.
        static readonly HashSet<string> ExternalSchemes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "https", "tel", "mailto", "whatsapp", "geo" };

        // نفس الموقع = https في الطرفين مع تطابق صارم للمضيف والمنفذ.
        public static bool IsSameSite(string uri, string appUrl)
        {
            // A relative or empty URI is never same-site, so navigation cancels it and
            // OpenExternal then rejects it.
            if (!Uri.TryCreate(uri, UriKind.Absolute, out var a)) return false;
            if (!Uri.TryCreate(appUrl, UriKind.Absolute, out var b)) return false;
            // http on the same host, or a different port, counts as another site.
            return a.Scheme == Uri.UriSchemeHttps && b.Scheme == Uri.UriSchemeHttps &&
                   string.Equals(a.Host, b.Host, StringComparison.OrdinalIgnoreCase) &&
                   a.Port == b.Port;
        }

        // فتح رابط خارجي ببرنامج النظام الافتراضي، إن كان مخططه مسموحاً.
        public static void OpenExternal(string uri)
        {
            if (!Uri.TryCreate(uri, UriKind.Absolute, out var u) || !ExternalSchemes.Contains(u.Scheme)) return;
            // Opens the normalized AbsoluteUri. Failures from the shell are ignored.
            try { Process.Start(u.AbsoluteUri); } catch { }
        }
    }
}
