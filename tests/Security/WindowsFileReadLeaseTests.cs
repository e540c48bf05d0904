using System.Reflection;
using System.Runtime.InteropServices;
using SELNOLIA.Security;
using Xunit;

namespace Selnolia.Tests.Security;

public class WindowsFileReadLeaseTests
{
    /// <summary>RequireSingleLink reads NumberOfLinks where GetFileInformationByHandle writes it (BY_HANDLE_FILE_INFORMATION, 52 bytes).</summary>
    [Fact]
    public void FileInformationHasTheWindowsLayout()
    {
        var layout = typeof(WindowsFileReadLease).GetNestedType("ByHandleFileInformation", BindingFlags.NonPublic)!;
        Assert.Equal(52, Marshal.SizeOf(layout));
        Assert.Equal(40, (int)Marshal.OffsetOf(layout, "NumberOfLinks"));
    }
}
