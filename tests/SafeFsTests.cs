/*
 * Checks that FileIdentity matches only on volume serial number plus file id, and that
 * ReplaceArtifact.Dispose wipes and drops its buffers.
 */
using SybeTix.SafeFs.Win32;
using Xunit;

public class SafeFsTests
{
    private static FileIdentity Identity(ulong volume, byte last)
    {
        byte[] id = new byte[16];
        id[15] = last;
        return new FileIdentity { VolumeSerialNumber = volume, FileId = id };
    }

    [Fact]
    public void FileIdentityMatchesOnlyTheSameVolumeAndId()
    {
        Assert.True(Identity(7, 1).Matches(Identity(7, 1)));
        Assert.False(Identity(7, 1).Matches(Identity(8, 1)));
        Assert.False(Identity(7, 1).Matches(Identity(7, 2)));
        // An identity without a FileId matches nothing, not even itself.
        FileIdentity unfilled = new FileIdentity { VolumeSerialNumber = 7 };
        Assert.False(unfilled.Matches(unfilled));
        Assert.False(Identity(7, 1).Matches(unfilled));
    }

    [Fact]
    public void ReplaceArtifactDisposeZeroesItsBuffers()
    {
        byte[] content = { 1, 2, 3 };
        byte[] hash = { 4, 5 };
        ReplaceArtifact artifact = new ReplaceArtifact { OldContent = content, OldHash = hash, PathHash = new byte[] { 6 } };
        artifact.Dispose();
        // The arrays are zeroed in place, so the caller's own references to them now see only
        // zeros.
        Assert.Equal(new byte[3], content);
        Assert.Equal(new byte[2], hash);
        Assert.Null(artifact.OldContent);
        Assert.Null(artifact.PathHash);
    }
}
