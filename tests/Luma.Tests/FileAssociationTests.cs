using Luma.Services;

namespace Luma.Tests;

public class FileAssociationTests
{
    // The registry is Windows-only, so an ArgumentException here shows nothing was written first.
    [Fact]
    public void RegisterWithNoSupportedExtensionThrowsBeforeAnyRegistryWrite()
        => Assert.Throws<ArgumentException>(() => FileAssociationService.Register(["txt", " ", ".exe"]));
}
