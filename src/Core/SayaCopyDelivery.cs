/*
 * Checks the server's full delivery for one paid product release: a primary-host link for every
 * basis manifest file and every paid-copy file, plus a footer tied to the copy's mark. Read
 * returns null when the product does not apply. It throws Invalid when the response is incomplete
 * or inconsistent, so nothing is downloaded. Otherwise it returns an object whose For supplies
 * AccessGrant.CdnFor and whose Footer holds the decoded bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalleZa.Installer.Core
{
    /// Complete Bunny path for paid Saya copies: the public release basis is supplied by the server together with an exact marked copy.
    internal sealed class SayaCopyDelivery
    {
        internal const string ProductSlug = "the-song-of-saya-subscription";
        internal const string Capability = "paid-copy-bunny-v1";
        private const string Release = "1.3";
        private readonly Dictionary<string, GraphicsCdnFile> links; internal readonly byte[] Footer;
        private SayaCopyDelivery(Dictionary<string, GraphicsCdnFile> links, byte[] footer) { this.links = links; Footer = footer; }

        internal static bool Required(Manifest manifest) { return manifest.Product == ProductSlug && manifest.Version == Release; }
        internal GraphicsCdnFile For(ManifestFile file) { GraphicsCdnFile link; return links.TryGetValue(file.Sha256, out link) && link.Matches(file) ? link : null; }
        internal static InstallException Invalid() { return new InstallException("Сервер не подтвердил полный комплект «Песни Саи». Повтори установку чуть позже.", null); }
        /// <summary>
        /// The query must have exactly two parameters, one being token=HS256- followed by 43
        /// URL-safe base64 characters. GraphicsCdnFile.Read has already required one expires
        /// component, so that is the other.
        /// </summary>
        private static bool HasPrivateToken(GraphicsCdnFile link)
        {
            string[] parameters = link.Url.Query.Substring(1).Split('&');
            string token = parameters.FirstOrDefault(x => x.StartsWith("token=HS256-", StringComparison.Ordinal));
            return parameters.Length == 2 && token != null && token.Length == "token=HS256-".Length + 43 && token.Skip("token=HS256-".Length).All(c => (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-' || c == '_');
        }

        internal static SayaCopyDelivery Read(Product product, Manifest basis, PaidCopy copy, J response)
        {
            if (product.Slug != ProductSlug) return null; J delivery = response["copyDelivery"];
            // For this product with a basis of another release, a copyDelivery object or a product
            // version equal to Release counts as a mismatch. That case fails instead of taking the
            // ordinary path.
            if (!Required(basis)) { if (product.Version == Release || !delivery.IsNull) throw Invalid(); return null; }
            // Missing or unknown proof means the server cannot provide the complete basis, so stop before downloading anything.
            if (delivery["mode"].Str("") != Capability || copy == null || copy.IndependentBits != 128 || copy.Files.Count != 129) throw Invalid();
            SayaPatch.Validate(basis, product.Slug); string footer = delivery["footer"].Str("");
            // The footer text must equal, character for character, the base64 of the footer built
            // from the copy mark before it is decoded.
            if (footer != Convert.ToBase64String(PaidCopy.Footer(copy.Mark))) throw Invalid();
            // Taking expected.Count + 1 rows catches an extra row without reading the whole list.
            // Every basis file and every copy file needs its own row.
            List<ManifestFile> expected = basis.Files.Concat(copy.Files).ToList(); J hints = response["cdnFiles"]; List<J> raw = hints.Items.Take(expected.Count + 1).ToList();
            if (raw.Count != expected.Count || raw.Any(r => !r["size"].IsInteger || !r["expires"].IsInteger)) throw Invalid();
            var links = GraphicsCdnFile.Read(hints, expected, false);
            // GraphicsCdnFile.Read drops bad or duplicate rows silently, so equal counts prove
            // every row was valid and each expected file got a link.
            if (links.Count != expected.Count || links.Values.Any(l => !HasPrivateToken(l))) throw Invalid();
            return new SayaCopyDelivery(links, Convert.FromBase64String(footer));
        }
    }
}
