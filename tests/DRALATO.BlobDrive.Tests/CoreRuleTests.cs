/*
 * Checks the pure rules in Core and Providers without any server: update manifest parsing and
 * version comparison, config file creation, round trip and validation, splitting Azure container
 * URLs and SAS input, and mapping storage keys to and from local relative paths. Each test calls
 * the static method directly and compares the result against values worked out by hand, including
 * the refusal messages a user would see.
 */
using DRALATO.BlobDrive.Core;
using DRALATO.BlobDrive.Providers;

namespace DRALATO.BlobDrive.Tests;

public sealed class CoreRuleTests
{
    private const string Sha = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

    /// <summary>
    /// Uses a $$ raw string, so single braces are literal JSON and {{...}} interpolates; with the
    /// defaults it yields a manifest that Parse accepts.
    /// </summary>
    private static string Manifest(string version = "0.2.1", string url = "https://downloads.example/blobdrive/setup.exe", string sha = Sha) =>
        $$"""{ "version": "{{version}}", "installer": { "url": "{{url}}", "sha256": "{{sha}}", "size": 1234 }, "notes": "Faster." }""";

    [Fact]
    public void UpdateManifestParsesAGoodManifestAndComparesThreePartVersions()
    {
        // The hash is passed in upper case, but the assertion below expects the lower-case
        // constant back, so Parse must normalise the case of the hash.
        var m = UpdateManifest.Parse(Manifest(sha: Sha.ToUpperInvariant()), out var problem);
        Assert.Null(problem);
        Assert.Equal((new Version(0, 2, 1), Sha, 1234L, "Faster."), (m!.Version, m.InstallerSha256, m.InstallerSize, m.Notes));

        // The assembly's version has four parts; the revision mustn't make an update look older or newer.
        Assert.True(m.IsNewerThan(new Version(0, 2, 0, 9)));
        Assert.False(m.IsNewerThan(new Version(0, 2, 1, 5)));
    }

    [Theory]
    [InlineData("""{ "version": "soon", "installer": {} }""", "version 'soon' is not a version")]
    [InlineData("""{ "version": "1.0.0" }""", "there's no installer entry")]
    [InlineData("http://downloads.example/blobdrive/setup.exe", "the installer isn't on downloads.example")]
    [InlineData("https://elsewhere.example/blobdrive/setup.exe", "the installer isn't on downloads.example")]
    [InlineData("bad-sha", "the installer isn't on downloads.example")]
    [InlineData("not json", "it isn't valid JSON")]
    public void UpdateManifestRefusalsSayWhy(string input, string expected)
    {
        // An input starting with "http" becomes the installer URL of an otherwise valid manifest,
        // "bad-sha" becomes a manifest whose hash is "abc123", and anything else is parsed as
        // given.
        var json = input.StartsWith("http") ? Manifest(url: input) : input == "bad-sha" ? Manifest(sha: "abc123") : input;
        Assert.Null(UpdateManifest.Parse(json, out var problem));
        Assert.StartsWith(expected, problem);
    }

    [Fact]
    public void ConfigStoreCreatesADefaultFileAndReadsBackWhatWasSaved()
    {
        // The "sub" folder does not exist yet, so LoadOrCreate has to create the missing directory
        // before it writes the default file.
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "sub", "config.json");
        var config = ConfigStore.LoadOrCreate(path, out var created);
        Assert.True(created);
        Assert.True(File.Exists(path));

        config.Drives.Add(new DriveConfig { Name = "Archive", Provider = "S3", Prefix = "raw/", S3 = new S3Config { Bucket = "b", SecretAccessKey = "s" } });
        ConfigStore.Save(path, config);
        // The check relies on camelCase property names and indented output with a space after the
        // colon.
        Assert.Contains("\"secretAccessKey\": \"s\"", File.ReadAllText(path));

        var again = ConfigStore.LoadOrCreate(path, out created);
        Assert.False(created);
        var drive = Assert.Single(again.Drives);
        Assert.Equal(("Archive", "raw/", "b"), (drive.Name, drive.Prefix, drive.S3!.Bucket));

        // A corrupt file is expected to throw rather than be silently replaced with defaults.
        File.WriteAllText(path, "{ not json");
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => ConfigStore.LoadOrCreate(path, out _));
    }

    [Fact]
    public void ConfigStoreValidateRefusesWhatTheProgramCannotRun()
    {
        // No Provider is set, so these drives pass only because a drive with just an Azure section
        // counts as valid.
        DriveConfig Azure(string name) => new() { Name = name, Azure = new AzureConfig() };
        ConfigStore.Validate(new AppConfig { Drives = { Azure("Photos"), Azure("Raw") } });

        // Names are compared ignoring case, and the message quotes the name of the later drive.
        var duplicate = Assert.Throws<InvalidOperationException>(() => ConfigStore.Validate(new AppConfig { Drives = { Azure("Photos"), Azure("photos") } }));
        Assert.Contains("more than one drive called 'photos'", duplicate.Message);
        var noSection = Assert.Throws<InvalidOperationException>(() => ConfigStore.Validate(new AppConfig { Drives = { new DriveConfig { Name = "Archive", Provider = "S3" } } }));
        Assert.Contains("needs an 's3' section", noSection.Message);
        // A name that is only whitespace is refused.
        Assert.Throws<InvalidOperationException>(() => ConfigStore.Validate(new AppConfig { Drives = { Azure(" ") } }));
        Assert.Throws<InvalidOperationException>(() => ConfigStore.Validate(new AppConfig { Drives = { new DriveConfig { Name = "X", Provider = "ftp" } } }));
    }

    [Fact]
    public void AzureUrlSplitsBothUrlShapesAndBuildsTheSasUrl()
    {
        // Surrounding spaces and the trailing slash are dropped: the account is the scheme and
        // host, the first path segment is the container, and the rest becomes the folder.
        Assert.True(AzureUrl.TryParseContainerUrl(" https://photostore.blob.core.windows.net/raw-photos/2024/june/ ", out var account, out var container, out var folder));
        Assert.Equal(("https://photostore.blob.core.windows.net", "raw-photos", "2024/june"), (account, container, folder));

        // For an IP host the first path segment is the account name, so it stays in the account
        // URL and the container comes after it.
        Assert.True(AzureUrl.TryParseContainerUrl("http://127.0.0.1:10000/devstoreaccount1/photos", out account, out container, out folder));
        Assert.Equal(("http://127.0.0.1:10000/devstoreaccount1", "photos", ""), (account, container, folder));

        // Rejected: a URL with no container segment, and text with no scheme.
        Assert.False(AzureUrl.TryParseContainerUrl("https://photostore.blob.core.windows.net/", out _, out _, out _));
        Assert.False(AzureUrl.TryParseContainerUrl("photostore/raw", out _, out _, out _));

        const string expected = "https://a.blob.core.windows.net/c?sv=1&sig=x";
        // The token may be given as a query with "?", as a bare query with spaces, or as a full
        // URL; each time only the query is kept and joined to the container URL without its
        // trailing slash.
        Assert.Equal(expected, AzureUrl.NormaliseSas("?sv=1&sig=x", "https://a.blob.core.windows.net/c/"));
        Assert.Equal(expected, AzureUrl.NormaliseSas(" sv=1&sig=x ", "https://a.blob.core.windows.net/c"));
        Assert.Equal(expected, AzureUrl.NormaliseSas("https://a.blob.core.windows.net/c/folder?sv=1&sig=x", "https://a.blob.core.windows.net/c"));
    }

    [Fact]
    public void PathMapperNormalisesPrefixesAndMapsKeysBothWays()
    {
        Assert.Equal("", PathMapper.NormalisePrefix("  "));
        Assert.Equal("", PathMapper.NormalisePrefix("/"));
        // Backslashes become slashes, leading slashes are removed, repeated trailing separators
        // collapse into one, and a missing trailing slash is added, as "/raw" shows.
        Assert.Equal("raw/2024/", PathMapper.NormalisePrefix(@"\raw\2024\\"));
        Assert.Equal("raw/", PathMapper.NormalisePrefix("/raw"));

        // The prefix is stripped and slashes turn into backslashes; a key that ends in a slash
        // names a folder, and a key equal to the prefix or outside it maps to null.
        Assert.Equal(@"2024\a.jpg", PathMapper.ToRelativePath("raw/", "raw/2024/a.jpg"));
        Assert.Equal("2024", PathMapper.ToRelativePath("raw/", "raw/2024/"));
        Assert.Null(PathMapper.ToRelativePath("raw/", "raw/"));
        Assert.Null(PathMapper.ToRelativePath("raw/", "jpg/a.jpg"));
        Assert.Equal("raw/2024/a.jpg", PathMapper.ToKey("raw/", @"2024\a.jpg"));
    }
}
