using System.Text;
using ZalvoDor.Services;

namespace ZalvoDor.Tests;

public sealed class TranslationFileReaderTests
{
    /// <summary>
    /// Only these keys are accepted, and any other key is refused.
    /// </summary>
    private static readonly string[] Known = ["Str_A", "Str_B", "Str_Size"];

    private const string Open = "<ResourceDictionary xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" " +
        "xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" xmlns:s=\"clr-namespace:System;assembly=System.Runtime\">";

    private static Dictionary<string, object> Read(string xml) =>
        TranslationFileReader.Read(new MemoryStream(Encoding.UTF8.GetBytes(xml)), Known);

    [Fact]
    public void AValidFileGivesItsStringsAndNumbers()
    {
        var read = Read(Open +
            "<!-- a note --><s:String x:Key=\"Str_A\" xml:space=\"preserve\"> Fichier &amp; dossier </s:String>" +
            "<s:String x:Key=\"Str_B\"/><s:Double x:Key=\"Str_Size\">12.5</s:Double></ResourceDictionary>");

        // xml:space="preserve" keeps the outer spaces, and the entity is decoded. A self-closed
        // string reads as empty.
        Assert.Equal(" Fichier & dossier ", read["Str_A"]);
        Assert.Equal("", read["Str_B"]);
        Assert.Equal(12.5, read["Str_Size"]);
    }

    /// <summary>
    /// Each case is refused: another root, Source, an element type other than String or Double, a
    /// foreign assembly, an extra attribute, no key, an unknown or duplicate key, nesting, NaN,
    /// loose text.
    /// </summary>
    [Theory]
    [InlineData("<Grid xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"/>")]
    [InlineData("<ResourceDictionary xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" Source=\"x\"/>")]
    [InlineData(Open + "<Button x:Key=\"Str_A\"/></ResourceDictionary>")]
    [InlineData(Open + "<String xmlns=\"clr-namespace:System;assembly=Evil\" x:Key=\"Str_A\">x</String></ResourceDictionary>")]
    [InlineData(Open + "<s:String x:Key=\"Str_A\" Tag=\"t\">x</s:String></ResourceDictionary>")]
    [InlineData(Open + "<s:String>x</s:String></ResourceDictionary>")]
    [InlineData(Open + "<s:String x:Key=\"Str_Unknown\">x</s:String></ResourceDictionary>")]
    [InlineData(Open + "<s:String x:Key=\"Str_A\">x</s:String><s:String x:Key=\"Str_A\">y</s:String></ResourceDictionary>")]
    [InlineData(Open + "<s:String x:Key=\"Str_A\">x<s:String/></s:String></ResourceDictionary>")]
    [InlineData(Open + "<s:Double x:Key=\"Str_Size\">NaN</s:Double></ResourceDictionary>")]
    [InlineData(Open + "text</ResourceDictionary>")]
    public void ARefusedFileThrowsFormatException(string xml) =>
        Assert.Throws<FormatException>(() => Read(xml));

    /// <summary>
    /// A DTD is rejected by the XML reader itself, so the exception is XmlException, not
    /// FormatException.
    /// </summary>
    [Fact]
    public void ADocumentTypeIsRefused() =>
        Assert.Throws<System.Xml.XmlException>(() => Read("<!DOCTYPE r [<!ENTITY e \"x\">]>" + Open + "</ResourceDictionary>"));

    [Fact]
    public void AFileOverTheSizeLimitIsRefusedUnread()
    {
        var stream = new MemoryStream(new byte[TranslationFileReader.MaximumFileBytes + 1]);
        Assert.Throws<FormatException>(() => TranslationFileReader.Read(stream, Known));
        // The length is checked before anything is read, so the position stays at 0.
        Assert.Equal(0, stream.Position);
    }
}
