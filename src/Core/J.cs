/*
 * Defines JSON access helpers and the installer's product, manifest and membership-key types. J
 * wraps the dictionaries, arrays and numbers that JavaScriptSerializer produces and reads them
 * with defaults in place of exceptions, and Product.From and Manifest.From build their objects
 * from that. MembershipRecipient derives a per-user, per-account key name, opens or creates an RSA
 * decryption key under it, and unwraps fixed-size encrypted replies. MembershipBindingCache stores
 * a bound identifier encrypted per user under a scope hash and serialises rebinding across
 * processes with a lock file. MembershipHelper copies the running executable to a versioned folder
 * and writes locator files that point to it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace TalleZa.Installer.Core
{
    /// <summary>
    /// Read-only view over one deserialized JSON value; every accessor falls back to a default
    /// instead of throwing on a missing key or a wrong type.
    /// </summary>
    public sealed class J
    {
        private readonly object _v;
        /// <summary>
        /// A new serializer is built on each access, with the length limit raised to int.MaxValue
        /// and nesting capped at 64 levels.
        /// </summary>
        static JavaScriptSerializer Ser
        {
            get { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 64 }; }
        }

        private J(object v) { _v = v; }

        /// <summary>
        /// DeserializeObject yields Dictionary&lt;string, object&gt; for objects, object[] for
        /// arrays, and int, long or decimal for numbers, which is what the accessors below test
        /// for.
        /// </summary>
        public static J Parse(string json) { return new J(Ser.DeserializeObject(json)); }
        public static string Write(object value) { return Ser.Serialize(value); }
        public static T Read<T>(string json) { return Ser.Deserialize<T>(json); }

        /// <summary>
        /// Indexing a non-object or a missing key gives a null-valued J rather than null, so chains
        /// such as j["detect"]["files"] never throw.
        /// </summary>
        public J this[string key]
        {
            get
            {
                var d = _v as Dictionary<string, object>;
                object o;
                return (d != null && d.TryGetValue(key, out o)) ? new J(o) : new J(null);
            }
        }

        public bool IsNull { get { return _v == null; } }
        /// <summary>
        /// True only for whole numbers the serializer kept as int or long; fractional values arrive
        /// as decimal and give false.
        /// </summary>
        internal bool IsInteger { get { return _v is int || _v is long; } }
        /// <summary>
        /// The default is used only when the value is null; a number or bool is converted with the
        /// invariant culture, so 1.5 becomes "1.5".
        /// </summary>
        public string Str(string def = "")
        {
            return _v == null ? def : (_v as string ?? Convert.ToString(_v, CultureInfo.InvariantCulture));
        }
        /// <summary>
        /// Any conversion failure, such as text that is not a number or a value beyond the long
        /// range, returns the default; a fractional value is rounded by Convert rather than
        /// truncated.
        /// </summary>
        public long Long(long def = 0) { try { return _v == null ? def : Convert.ToInt64(_v, CultureInfo.InvariantCulture); } catch { return def; } }
        public double Dbl(double def = 0) { try { return _v == null ? def : Convert.ToDouble(_v, CultureInfo.InvariantCulture); } catch { return def; } }
        /// <summary>
        /// Only a real JSON boolean counts; the string "true" or the number 1 gives the default.
        /// </summary>
        public bool Bool(bool def = false) { var b = _v as bool? ; return b.HasValue ? b.Value : def; }

        /// <summary>
        /// Strings and objects are enumerable in .NET but are excluded here, so only arrays yield
        /// items; the list is materialised so repeated enumeration sees the same wrappers.
        /// </summary>
        public IEnumerable<J> Items
        {
            get
            {
                var e = _v as IEnumerable;
                return e == null || _v is string || _v is IDictionary
                    ? Enumerable.Empty<J>() : e.Cast<object>().Select(x => new J(x)).ToList();
            }
        }
    }

    /// <summary>
    /// Keeps one identifier per binding scope in a DPAPI-protected file and makes concurrent
    /// Resolve calls share a single bind.
    /// </summary>
    internal sealed class MembershipBindingCache
    {
        readonly byte[] _scope;
        readonly string _file;

        /// <summary>
        /// The scope is the SHA-256 of a JSON array of the account, device, machine, license,
        /// product, version and key id; it serves as both the file name (64 hex characters) and the
        /// DPAPI entropy, so a file renamed to another scope fails to decrypt.
        /// </summary>
        internal MembershipBindingCache(string email, string licenseId, string product, string version, string keyId)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
                _scope = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(J.Write(new[] {
                    "nyx-binding-v2", Api.BaseUrl, email ?? "", Device.PublicKey, GameLicense.MachineHash(),
                    licenseId, product, version, keyId
                })));
            var directory = AppPaths.Ensure("membership-bindings");
            _file = Path.Combine(directory, BitConverter.ToString(_scope).Replace("-", "") + ".dat");
        }

        /// <summary>
        /// Returns null for a missing file, a file over 4096 bytes, data that fails to unprotect,
        /// or text that PersonalKeyProtocol.IsId rejects.
        /// </summary>
        string Read()
        {
            try
            {
                if (!File.Exists(_file) || new FileInfo(_file).Length > 4096) return null;
                var raw = System.Security.Cryptography.ProtectedData.Unprotect(
                    File.ReadAllBytes(_file), _scope, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                var id = System.Text.Encoding.ASCII.GetString(raw);
                return PersonalKeyProtocol.IsId(id) ? id : null;
            }
            catch (FileNotFoundException) { return null; }
            catch (System.Security.Cryptography.CryptographicException) { return null; }
        }

        /// <summary>
        /// A cached id is returned at once unless rebind is set; otherwise the caller takes an
        /// exclusive lock file and re-reads before calling bind.
        /// </summary>
        internal async System.Threading.Tasks.Task<string> Resolve(Func<System.Threading.Tasks.Task<string>> bind,
            bool rebind, System.Threading.CancellationToken ct)
        {
            var cached = Read();
            if (!rebind && cached != null) return cached;
            FileStream gate = null;
            while (gate == null)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    gate = new FileStream(_file + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException ex) when ((ex.HResult & 0xFFFF) == 32 || (ex.HResult & 0xFFFF) == 33)
                {
                    // Polls every 75 ms, and cancellation interrupts both the wait and the next
                    // attempt.
                    await System.Threading.Tasks.Task.Delay(75, ct).ConfigureAwait(false);
                }
            }
            using (gate)
            {
                var refreshed = Read();
                // Another process may have finished while this one waited: without rebind any
                // stored id is reused, and with rebind a stored id differing from the one read
                // first counts as the new binding, so one bind call serves all waiters.
                if (refreshed != null && (!rebind || refreshed != cached)) return refreshed;
                var id = await bind().ConfigureAwait(false);
                // The id is validated before it is stored, so Read never has to reject something
                // this method wrote.
                if (!PersonalKeyProtocol.IsId(id)) throw new InvalidDataException("Неверная привязка устройства.");
                var protectedData = System.Security.Cryptography.ProtectedData.Protect(
                    System.Text.Encoding.ASCII.GetBytes(id), _scope, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                // Writing to a unique temporary file and then replacing or moving it means readers
                // see either the old file or the complete new one; the finally block removes the
                // temporary file if either step fails.
                var temp = _file + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    File.WriteAllBytes(temp, protectedData);
                    if (File.Exists(_file)) File.Replace(temp, _file, null);
                    else File.Move(temp, _file);
                }
                finally { if (File.Exists(temp)) File.Delete(temp); }
                return id;
            }
        }
    }

    internal static class MembershipHelper
    {
        /// <summary>
        /// Product must be a lowercase slug of 1 to 50 characters followed by "-subscription", and
        /// group a lowercase slug of 1 to 48 characters; \A and \z reject a trailing newline that $
        /// would allow.
        /// </summary>
        internal static bool ValidArguments(string product, string group)
        {
            return System.Text.RegularExpressions.Regex.IsMatch(product, @"\A[a-z0-9][a-z0-9-]{0,49}-subscription\z")
                && System.Text.RegularExpressions.Regex.IsMatch(group, @"\A[a-z0-9][a-z0-9-]{0,47}\z");
        }

        /// <summary>
        /// The page must be plain digits in the range 0 to 65535 and in canonical form:
        /// NumberStyles.None rejects signs and spaces, and "007" parses to 7 but fails the
        /// round-trip comparison with "7".
        /// </summary>
        internal static bool ValidPageArguments(string product, string version, string group, string page, out int number)
        {
            return int.TryParse(page, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out number)
                && number >= 0 && number <= 65535
                && page == number.ToString(System.Globalization.CultureInfo.InvariantCulture)
                && PersonalKeyProtocol.IsVersion(version) && ValidArguments(product, group);
        }

        /// <summary>
        /// Copies the running assembly into a folder named after AppPaths.Version and points both
        /// locator files at that copy.
        /// </summary>
        internal static void Register()
        {
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalleZa");
            var installerRoot = Path.Combine(root, "MembershipHelper", AppPaths.Version);
            Directory.CreateDirectory(installerRoot);
            var source = System.Reflection.Assembly.GetExecutingAssembly().Location;
            var executable = Path.Combine(installerRoot, "TalleZaInstaller.exe");
            using (var installGate = new System.Threading.Mutex(false, @"Local\TalleZa.MembershipHelper.Register"))
            {
                // A named mutex serialises registration between processes for up to 10 seconds;
                // AbandonedMutexException still transfers ownership, so it is ignored and the work
                // continues.
                try { if (!installGate.WaitOne(10000)) throw new IOException("Установщик занят."); }
                catch (System.Threading.AbandonedMutexException) { }
                try
                {
                    // The copy is skipped when the target already matches, which also covers
                    // running from the target path itself.
                    if (!SameExecutable(source, executable))
                    {
                        var temp = Path.Combine(installerRoot, Guid.NewGuid().ToString("N") + ".tmp");
                        try
                        {
                            File.Copy(source, temp);
                            if (File.Exists(executable)) File.Replace(temp, executable, null);
                            else File.Move(temp, executable);
                        }
                        finally { if (File.Exists(temp)) File.Delete(temp); }
                    }

                    // Both locator files carry the same executable path and differ only in the
                    // protocol number, 1 or 2.
                    WriteLocator(Path.Combine(root, "membership-helper.json"), 1, executable);
                    WriteLocator(Path.Combine(root, "membership-helper-v2.json"), 2, executable);
                }
                finally { installGate.ReleaseMutex(); }
            }
        }

        /// <summary>
        /// Cheap checks come first: identical paths are equal without hashing, and differing sizes
        /// are unequal; only same-sized distinct files are compared by SHA-256.
        /// </summary>
        static bool SameExecutable(string source, string target)
        {
            if (!File.Exists(target)) return false;
            if (string.Equals(source, target, StringComparison.OrdinalIgnoreCase)) return true;
            if (new FileInfo(source).Length != new FileInfo(target).Length) return false;
            using (var hash = System.Security.Cryptography.SHA256.Create())
            using (var left = File.OpenRead(source))
            using (var right = File.OpenRead(target))
                return Enumerable.SequenceEqual(hash.ComputeHash(left), hash.ComputeHash(right));
        }

        /// <summary>
        /// The body is compared with the file first so an unchanged locator is not rewritten; a new
        /// body is written without a byte-order mark and swapped in through a temporary file.
        /// </summary>
        static void WriteLocator(string path, int protocol, string exe)
        {
            var body = J.Write(new { protocol, executable = exe });
            if (File.Exists(path) && File.ReadAllText(path) == body) return;
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temp, body, new System.Text.UTF8Encoding(false));
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }

    /// <summary>
    /// Wraps a persisted, non-exportable 3072-bit RSA decryption key and publishes its public part
    /// as base64 SubjectPublicKeyInfo plus a SHA-256 key id.
    /// </summary>
    internal sealed class MembershipRecipient : IDisposable
    {
        const int Bits = 3072;
        readonly System.Security.Cryptography.CngKey _key;
        internal string PublicSpki { get; }
        internal string KeyId { get; }

        /// <summary>
        /// Any key that is machine-wide, ephemeral, not RSA, not 3072 bits, usable for more than
        /// decryption, exportable or held by another provider is refused, so an existing key under
        /// the same name cannot loosen these properties.
        /// </summary>
        private MembershipRecipient(System.Security.Cryptography.CngKey key)
        {
            _key = key;
            if (_key.IsMachineKey || _key.IsEphemeral ||
                _key.Algorithm != System.Security.Cryptography.CngAlgorithm.Rsa || _key.KeySize != Bits ||
                _key.KeyUsage != System.Security.Cryptography.CngKeyUsages.Decryption ||
                _key.ExportPolicy != System.Security.Cryptography.CngExportPolicies.None ||
                _key.Provider != System.Security.Cryptography.CngProvider.MicrosoftSoftwareKeyStorageProvider)
                throw new System.Security.Cryptography.CryptographicException("Неподходящий ключ устройства.");

            using (var rsa = new System.Security.Cryptography.RSACng(key))
            {
                var parameters = rsa.ExportParameters(false);
                // A 3072-bit modulus is 384 bytes whose first byte is at least 128, so the top bit
                // is set; the exponent must be the bytes 1, 0, 1, which is 65537.
                if (parameters.Modulus.Length != 384 || parameters.Modulus[0] < 128 ||
                    !parameters.Exponent.SequenceEqual(new byte[] { 1, 0, 1 }))
                    throw new System.Security.Cryptography.CryptographicException("Неподходящий открытый ключ устройства.");
                // The leading zero byte keeps the DER INTEGER positive because the modulus' top
                // bit is set, giving 385 content bytes.
                var modulus = Der(2, new byte[] { 0 }, parameters.Modulus);
                var exponent = Der(2, parameters.Exponent);
                var publicKey = Der(0x30, modulus, exponent);
                var algorithm = new byte[] { 48, 13, 6, 9, 42, 134, 72, 134, 247, 13, 1, 1, 1, 5, 0 };
                // The bit-string content starts with a zero byte for zero unused bits; the key id
                // is the lowercase hex SHA-256 of the whole encoded structure, so it changes only
                // if the public key changes.
                var spki = Der(0x30, algorithm, Der(3, new byte[] { 0 }, publicKey));
                PublicSpki = Convert.ToBase64String(spki);
                using (var sha = System.Security.Cryptography.SHA256.Create())
                    KeyId = BitConverter.ToString(sha.ComputeHash(spki)).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Concatenates sections under one tag with a definite DER length: under 128 it is a single
        /// byte, up to 255 it is 0x81 then the byte, and up to 65535 it is 0x82 then two bytes; for
        /// example 385 becomes 0x82 0x01 0x81.
        /// </summary>
        static byte[] Der(byte tag, params byte[][] sections)
        {
            var length = sections.Sum(x => x.Length);
            using (var stream = new MemoryStream())
            {
                stream.WriteByte(tag);
                if (length < 128) stream.WriteByte((byte)length);
                else
                {
                    if (length > 0xFFFF) throw new ArgumentOutOfRangeException();
                    if (length > 0xFF) { stream.WriteByte(0x82); stream.WriteByte((byte)(length >> 8)); }
                    else stream.WriteByte(0x81);
                    stream.WriteByte((byte)length);
                }
                foreach (var section in sections) stream.Write(section, 0, section.Length);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Maps an account email to a stable key name by trimming and lowercasing it and keying an
        /// HMAC-SHA256 with a per-user random secret, so the name is stable for that user but
        /// cannot be computed without the secret.
        /// </summary>
        internal static string NameFor(string email)
        {
            var identity = (email ?? "").Trim().ToLowerInvariant();
            // An empty or over-190-character identity is reported as a 401 with code no_session
            // instead of a cryptographic error.
            if (identity.Length == 0 || identity.Length > 190) throw new ApiException(401, "no_session", "Войди в установщик TalleZa.", null);
            var uri = new Uri(Api.BaseUrl);
            // A loopback API base URL moves the secret to AppPaths.Ensure(null) and adds
            // "Development." to the name, keeping test keys apart from real ones.
            var root = uri.IsLoopback
                ? AppPaths.Ensure(null)
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalleZa");
            Directory.CreateDirectory(root);
            var profile = Path.Combine(root, "recipient-names-v2.dpapi");
            // The 32-byte secret is created once and stored with DPAPI for the current user; when
            // two processes race, the losing Move is ignored if the profile now exists, and both
            // then read the same winning secret.
            if (!File.Exists(profile))
            {
                var secretBytes = new byte[32];
                var temp = profile + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    using (var random = System.Security.Cryptography.RandomNumberGenerator.Create()) random.GetBytes(secretBytes);
                    File.WriteAllBytes(temp, System.Security.Cryptography.ProtectedData.Protect(
                        secretBytes, null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
                    try { File.Move(temp, profile); }
                    catch (IOException) when (File.Exists(profile)) { }
                }
                finally
                {
                    Array.Clear(secretBytes, 0, secretBytes.Length);
                    if (File.Exists(temp)) File.Delete(temp);
                }
            }
            // An oversized profile is refused before it is read, and a decrypted secret that is
            // not exactly 32 bytes is refused as well.
            if (new FileInfo(profile).Length > 4096)
                throw new System.Security.Cryptography.CryptographicException("Не удалось открыть идентификатор профиля.");
            var raw = System.Security.Cryptography.ProtectedData.Unprotect(
                File.ReadAllBytes(profile), null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            try
            {
                if (raw.Length != 32) throw new System.Security.Cryptography.CryptographicException("Некорректный идентификатор профиля.");
                using (var hmac = new System.Security.Cryptography.HMACSHA256(raw))
                {
                    // The message is a JSON array of the absolute API URI, the normalised email
                    // and the device public key, so a change in any of them gives a different key
                    // name.
                    var message = System.Text.Encoding.UTF8.GetBytes(J.Write(new[] { uri.AbsoluteUri, identity, Device.PublicKey }));
                    return "TalleZa.Installer.Membership." + (uri.IsLoopback ? "Development." : "") +
                           BitConverter.ToString(hmac.ComputeHash(message)).Replace("-", "");
                }
            }
            finally { Array.Clear(raw, 0, raw.Length); }
        }

        /// <summary>
        /// Open derives the key name from the email; OpenNamed takes the name as given.
        /// </summary>
        internal static MembershipRecipient Open(string email) { return OpenNamed(NameFor(email)); }

        internal static MembershipRecipient OpenNamed(string name)
        {
            var provider = System.Security.Cryptography.CngProvider.MicrosoftSoftwareKeyStorageProvider;
            System.Security.Cryptography.CngKey key;
            if (System.Security.Cryptography.CngKey.Exists(name, provider))
            {
                key = System.Security.Cryptography.CngKey.Open(name, provider);
            }
            else
            {
                // A new key is persisted under the name with decryption-only usage and no export,
                // and its length is set through the "Length" property as little-endian bytes of
                // 3072.
                var parameters = new System.Security.Cryptography.CngKeyCreationParameters {
                    Provider = provider,
                    KeyUsage = System.Security.Cryptography.CngKeyUsages.Decryption,
                    ExportPolicy = System.Security.Cryptography.CngExportPolicies.None
                };
                parameters.Parameters.Add(new System.Security.Cryptography.CngProperty("Length", BitConverter.GetBytes(Bits),
                    System.Security.Cryptography.CngPropertyOptions.None));
                // If Create fails with this specific error code, the key with the same name is
                // opened instead; any other CryptographicException propagates.
                try { key = System.Security.Cryptography.CngKey.Create(System.Security.Cryptography.CngAlgorithm.Rsa, name, parameters); }
                catch (System.Security.Cryptography.CryptographicException ex) when (ex.HResult == unchecked((int)0x8009000F))
                { key = System.Security.Cryptography.CngKey.Open(name, provider); }
            }
            // The constructor's checks can throw, so the key handle is disposed on failure and not
            // leaked.
            try { return new MembershipRecipient(key); }
            catch { key.Dispose(); throw; }
        }

        /// <summary>
        /// A 384-byte RSA block encodes to exactly 512 base64 characters; the length check, the
        /// decoded size and the round-trip comparison together reject padded, whitespace-containing
        /// or non-canonical input before decryption.
        /// </summary>
        internal byte[] OpenEnvelope(string base64, int expectedLength)
        {
            if (base64 == null || base64.Length != 512) throw new System.Security.Cryptography.CryptographicException("Некорректный размер защищённого ответа.");
            var cipher = Convert.FromBase64String(base64);
            if (cipher.Length != 384 || Convert.ToBase64String(cipher) != base64)
                throw new System.Security.Cryptography.CryptographicException("Некорректный защищённый ответ.");
            using (var rsa = new System.Security.Cryptography.RSACng(_key))
            {
                // OAEP with SHA-256 is used, and a plaintext of the wrong length is wiped before
                // the exception so it does not stay in memory.
                var clear = rsa.Decrypt(cipher, System.Security.Cryptography.RSAEncryptionPadding.OaepSHA256);
                if (clear.Length == expectedLength) return clear;
                Array.Clear(clear, 0, clear.Length);
                throw new System.Security.Cryptography.CryptographicException("Некорректное содержимое защищённого ответа.");
            }
        }

        public void Dispose() { _key.Dispose(); }
    }

    /// <summary>
    /// Subscription details read from the catalog; Product.From empties both URLs unless they are
    /// absolute https.
    /// </summary>
    public sealed class SubscriptionInfo
    {
        public string Url;
        public string Level;
        public string PatreonUrl;
        public bool Telegram;
        public bool BoostyAvailable;
    }

    /// <summary>
    /// Catalog entry built by From, with derived properties for display text, pricing and whether
    /// downloading or updating is allowed.
    /// </summary>
    public sealed class Product
    {
        public string Slug;
        public string Title;
        public string AltTitle;
        public string Kind;
        public string Age;
        public string Version;
        public string GameVersion;
        public string Updated;
        public string AddonOf = "";
        public string MembershipBaseProduct = "";
        public string MembershipTier = "";
        /// <summary>
        /// An edition counts as a membership edition whenever membershipBaseProduct is non-empty;
        /// many of the properties below branch on this.
        /// </summary>
        public bool IsMembershipEdition { get { return !string.IsNullOrEmpty(MembershipBaseProduct); } }
        public bool IsSaya { get { return Slug == SayaPatch.Slug || MembershipBaseProduct == SayaPatch.Slug; } }
        public string BuyUrl;
        public string Cover;
        public List<string> About = new List<string>();
        public List<string> Features = new List<string>();
        public List<KeyValuePair<long, string>> Stats = new List<KeyValuePair<long, string>>();
        public string Summary;
        public string Access;

        /// <summary>Цена сейчас. Валюта и сумма — только с сервера.</summary>
        public string Currency;
        public long Size;
        public bool Available, LocalArchiveOnly, LegacyPurchaseClosed, NeedsLicense;
        /// <summary>
        /// Base products whose "&lt;base&gt;-subscription" edition is listed in the subscription
        /// catalog; InSubscriptionCatalog requires both that slug form and membership here.
        /// </summary>
        private static readonly HashSet<string> SubscriptionBases = new HashSet<string>(StringComparer.Ordinal)
        {
            "desert-stalker","the-freak-circus","desert-stalker-dlss5","the-song-of-saya",
            "projekt-passion-s1","projekt-passion-s2","projekt-passion-s3","projekt-passion-kollege",
            "projekt-passion-s1-dlss5","projekt-passion-s2-dlss5","projekt-passion-s3-dlss5","projekt-passion-kollege-dlss5"
        };
        public bool IsSubscription { get { return IsMembershipEdition || Subscription != null; } }
        /// <summary>
        /// An explicit tier decides alone, with only "graphics" counting; with no tier, the base or
        /// own slug ending in "-dlss5" or a kind starting with the graphics label counts.
        /// </summary>
        public bool IsGraphics { get { return string.IsNullOrEmpty(MembershipTier) ? ((IsMembershipEdition ? MembershipBaseProduct : Slug).EndsWith("-dlss5", StringComparison.Ordinal) || (Kind ?? "").StartsWith("Улучшенная графика", StringComparison.OrdinalIgnoreCase)) : MembershipTier == "graphics"; } }
        public string GraphicsSwitch { get { return GameLocator.IsPassion(Slug) ? "«Настройки → Графика DLSS 5»" : "«Параметры → Система → Улучшение кадров»"; } }
        public bool InSubscriptionCatalog { get { return IsMembershipEdition && Slug == MembershipBaseProduct + "-subscription" && SubscriptionBases.Contains(MembershipBaseProduct); } }
        /// <summary>
        /// &amp;&amp; binds tighter than ||: a differing installed version is an update for a
        /// non-subscription product, or for a subscription one that is available and either owned
        /// or viewed while signed out.
        /// </summary>
        public bool HasUpdate(InstallRecord rec, bool signedIn) { return rec != null && rec.Version != Version && (!IsSubscription || Available && (Owned || !signedIn)); }
        public string PatreonPriceText { get { return IsGraphics ? "$6" : "$4"; } }
        public string BoostyPriceText { get { return IsGraphics ? "500 ₽" : BoostyFromPriceText; } }
        public const string BoostyBlogUrl = "https://boosty.to/lorvidor";
        public const string BoostyFromPriceText = "300 ₽";
        public bool HasBoostyTelegram { get { return InSubscriptionCatalog && Available && (Subscription?.Telegram ?? false); } }
        /// <summary>
        /// Checkout is offered only when the catalog says so and the subscription URL equals the
        /// exact checkout address chosen by IsGraphics, so any other URL hides it.
        /// </summary>
        public bool HasBoostyCheckout { get { return InSubscriptionCatalog && Available && (Subscription?.BoostyAvailable ?? false) && Subscription.Url == "https://boosty.to/lorvidor/purchase/" + (IsGraphics ? "4192912" : "4192907"); } }
        /// <summary>
        /// Whole amounts show no decimals and others show two: 4 in USD gives "$4", 4.5 in RUB
        /// gives "4.50 ₽", any other currency is appended after a space, and subscriptions add " в
        /// месяц".
        /// </summary>
        public string PriceText
        {
            get
            {
                if (!HasPrice) return "";
                var a = Price.ToString(Price % 1 == 0 ? "0" : "0.00", CultureInfo.InvariantCulture);
                var c = Currency == "USD" ? "$" + a
                      : Currency == "RUB" ? a + " ₽" : a + " " + Currency;
                return IsSubscription ? c + " в месяц" : c;
            }
        }
        public string PackageName { get { return IsGraphics ? "Улучшенная графика" : "Озвучка"; } }
        public bool HasPrice;
        public long SteamAppId;
        public double Price;

        public bool HasCompare { get { return CompareBefore != "" && CompareAfter != ""; } }
        public string CompareBefore = "", CompareAfter = "";
        public string BeforeLabel = "До", AfterLabel = "После";
        public List<string> DetectFiles = new List<string>(), FolderHints = new List<string>();
        public List<string> GameVersions = new List<string>();
        public string PartName { get { return AltTitle != "" ? AltTitle : Title; } }
        public string Badge { get { return (IsGraphics ? "Графика v" : "Озвучка v") + Version; } }
        public string Noun { get { return IsGraphics ? "улучшенная графика" : "озвучка"; } }
        public bool SupportsGame(string version)
        {
            return GameVersions.Contains(version, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Access defaults to "locked" in From, so a product without this field is neither owned
        /// nor downloadable when it is a subscription.
        /// </summary>
        public bool Owned { get { return Access == "owned" || Access == "free"; } }
        public bool CanDownload { get { return Available && (!IsSubscription || Owned); } }
        public SubscriptionInfo Subscription;

        /// <summary>
        /// Returns the normalised absolute URI for https input and "" for anything else, including
        /// relative or http addresses.
        /// </summary>
        private static string HttpsUrl(string value)
        {
            Uri u; return Uri.TryCreate(value, UriKind.Absolute, out u) && u.Scheme == Uri.UriSchemeHttps ? u.AbsoluteUri : "";
        }

        /// <summary>
        /// Missing fields become empty strings, zero or false through J's defaults, so a sparse
        /// catalog entry still yields a usable object.
        /// </summary>
        public static Product From(J j)
        {
            var p = new Product
            {
                Slug = j["slug"].Str(), Title = j["title"].Str(), AltTitle = j["altTitle"].Str(),
                Kind = j["kind"].Str(), Age = j["age"].Str(), Version = j["version"].Str(), GameVersion = j["gameVersion"].Str(), Updated = j["updated"].Str(),
                AddonOf = j["addonOf"].Str(),
                MembershipBaseProduct = j["membershipBaseProduct"].Str(), MembershipTier = j["membershipTier"].Str(),
                BuyUrl = j["buyUrl"].Str(), Cover = j["cover"].Str(), Summary = j["summary"].Str(),
                Access = j["access"].Str("locked"), Size = j["size"].Long(), Available = j["available"].Bool(),
                SteamAppId = j["detect"]["steamAppId"].Long(),
                NeedsLicense = j["license"].Bool(),
                LegacyPurchaseClosed = j["legacyPurchaseClosed"].Bool()
            };
            if (!j["compare"].IsNull)
            {
                p.CompareBefore = j["compare"]["before"].Str();
                p.CompareAfter = j["compare"]["after"].Str();
                p.BeforeLabel = j["compare"]["beforeLabel"].Str(p.BeforeLabel);
                p.AfterLabel = j["compare"]["afterLabel"].Str(p.AfterLabel);
            }
            if (!j["subscription"].IsNull)
            {
                // Without its own URL, a plain product's subscription falls back to BuyUrl, while
                // a membership edition gets "".
                var su = j["subscription"]["url"].Str(p.IsMembershipEdition ? "" : p.BuyUrl);
                p.Subscription = new SubscriptionInfo
                {
                    Url = HttpsUrl(su),
                    Level = j["subscription"]["level"].Str(),
                    Telegram = j["subscription"]["telegram"].Bool(),
                    BoostyAvailable = j["subscription"]["boostyAvailable"].Bool(),
                    PatreonUrl = HttpsUrl(j["subscription"]["patreonUrl"].Str())
                };
            }

            var price = j["price"];
            var subscriptionPrice = j["subscription"]["price"];
            // A membership edition prefers the subscription price, which may be an object with
            // amount and currency or a bare number; a bare 300 makes ["amount"] null, so the
            // fallback Dbl() gives 300 in RUB.
            if (p.IsMembershipEdition && !subscriptionPrice.IsNull)
            {
                p.Price = subscriptionPrice["amount"].Dbl(subscriptionPrice.Dbl());
                p.Currency = subscriptionPrice["currency"].Str("RUB");
                p.HasPrice = p.Price > 0;
            }
            // A zero or missing subscription price leaves HasPrice false, so the regular price is
            // used, with USD assumed when no currency is given.
            if (!p.HasPrice && !price["amount"].IsNull)
            {
                p.HasPrice = true;
                p.Price = price["amount"].Dbl();
                p.Currency = price["currency"].Str("USD");
            }
            // The primary game version comes first, and later entries are added only if not
            // already present ignoring case.
            if (!string.IsNullOrWhiteSpace(p.GameVersion))
                p.GameVersions.Add(p.GameVersion);
            foreach (var version in j["gameVersions"].Items.Select(x => x.Str())
                .Where(x => !string.IsNullOrWhiteSpace(x)))
                if (!p.SupportsGame(version)) p.GameVersions.Add(version);
            p.About = j["about"].Items.Select(x => x.Str()).ToList();
            p.Features = j["features"].Items.Select(x => x.Str()).ToList();
            // Detection files must pass InstallEngine.IsSafeRelative, and folder hints with a
            // slash, backslash or colon are dropped, so both stay plain relative names.
            p.DetectFiles = j["detect"]["files"].Items.Select(x => x.Str()).Where(InstallEngine.IsSafeRelative).ToList();
            p.FolderHints = j["detect"]["folderHints"].Items.Select(x => x.Str())
                .Where(x => x != "" && x.IndexOfAny(new[] { '/', '\\', ':' }) < 0).ToList();
            // Each stat must be a two-element array of a number and a label; any other shape is
            // skipped silently.
            foreach (var s in j["stats"].Items)
            {
                var pair = s.Items.ToList();
                if (pair.Count == 2) p.Stats.Add(new KeyValuePair<long, string>(pair[0].Long(), pair[1].Str()));
            }
            return p;
        }
    }

    public sealed class ManifestFile
    {
        public string Path;
        public long Size;
        public string Sha256;
    }

    /// <summary>
    /// Signed file list of a package; From refuses an unknown format, an empty list or malformed
    /// entries instead of returning a partial manifest.
    /// </summary>
    public sealed class Manifest
    {
        public string Product;
        public string Version;
        public string GameVersion;
        public long Size;
        public List<ManifestFile> Files = new List<ManifestFile>();
        /// <summary>
        /// Accepts exactly 64 lowercase hex digits; From lowercases hashes first, so uppercase
        /// input still passes.
        /// </summary>
        internal static bool IsSha256(string value) { return value != null && value.Length == 64 && value.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')); }
        public static Manifest From(J j)
        {
            // A missing formatVersion reads as 0 and is refused just like a newer format.
            if (j["formatVersion"].Long() != 1)
                throw new InvalidOperationException("Этот установщик устарел: формат пакета новее. Обнови установщик.");
            var m = new Manifest
            {
                Product = j["product"].Str(), Version = j["version"].Str(),
                GameVersion = j["gameVersion"].Str(), Size = j["size"].Long()
            };
            foreach (var f in j["files"].Items)
                m.Files.Add(new ManifestFile
                {
                    Path = f["path"].Str(), Size = f["size"].Long(), Sha256 = f["sha256"].Str().ToLowerInvariant()
                });
            if (m.Files.Count == 0) throw new InvalidOperationException("В подписанном списке нет файлов. Установка остановлена.");
            // One bad entry, such as a short hash, a negative size or a blank path, rejects the
            // whole manifest.
            if (m.Files.Any(f => !IsSha256(f.Sha256) || f.Size < 0 || string.IsNullOrWhiteSpace(f.Path)))
                throw new InvalidOperationException("В подписанном списке неверно указаны файлы. Установка остановлена.");
            return m;
        }
    }
}
