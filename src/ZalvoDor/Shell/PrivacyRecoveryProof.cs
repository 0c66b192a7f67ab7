/*
 * Runs a self-test of how the library editor reopens a capture whose saved marks cannot be
 * trusted. It builds a new encrypted library, saves a capture whose only mark blacks it out, and
 * checks that it reopens editable. It then tampers with the marks row five ways through a direct
 * database connection. Each time the opened document must render only black, offer no undo and be
 * flagged Flattened, and saving and closing it must leave the stored marks text unchanged.
 * Explicit original recovery must then open a separate copy, and unreadable flattened output must
 * be refused.
 */
using Microsoft.Data.Sqlite;
using ZalvoDor.Editor;
using ZalvoDor.Services;
using System.Data.Common;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Runtime.CompilerServices;

namespace ZalvoDor.Shell;

internal static class SelfTestPrivacyRecovery
{
 internal static bool TryRun(string[] args)
 {
  if(args.Length!=2||args[0]!="--selftest-privacy-recovery") return false;
  string folder=Path.GetFullPath(args[1]);var report=new List<string>();int code=1;
  try
  {
   // A new folder keeps any earlier library or key from being reused.
   if(Directory.Exists(folder)) throw new InvalidOperationException("Use a new scratch folder.");
   Directory.CreateDirectory(folder);Settings.UseFolder(Path.Combine(folder,"settings"));
   SqlCipherBootstrap.UseCacheFolderForTests(Path.Combine(folder,"native"));CaptureLibrary.UseFolder(Path.Combine(folder,"library"));
   CaptureLibrary.BackgroundWork=false;if(!CaptureLibrary.OpenAuto()) throw new InvalidOperationException(CaptureLibrary.LoadError);
   // Every channel is 255, the value AssertSolid later requires from explicit original recovery.
   var original=BitmapSource.Create(2,2,96,96,PixelFormats.Bgra32,null,Enumerable.Repeat((byte)255,16).ToArray(),8);original.Freeze();
   long id=CaptureLibrary.AddNow(original,DateTime.Now,"region","Synthetic recovery");
   // The redaction spans the whole 2 by 2 image, so a correct render is entirely black.
   var rich=new EditorDocument(original);rich.Add(new ShapeAnnotation(ShapeKind.Redact,new Point(0,0),new Point(2,2),Colors.Black,1,false));
   if(!CaptureLibrary.SaveMarks(id,rich.State,original,rich.Render())) throw new InvalidOperationException("Marks save failed.");
   var item=CaptureLibrary.Items().Single();App.Instance.OpenLibraryCapture(item);AssertBlack(App.Instance.Document.Render());
   if(App.Instance.Document.State.Items.Count!=1) throw new InvalidOperationException("Valid marks are no longer editable.");
   App.Instance.SetDocument(null);report.Add("valid marks remain editable PASS");
   // The library password is read by unprotecting the key file for the current user with the same
   // entropy bytes, so the test can open the database itself.
   string password=Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(Path.Combine(folder,"library","Library.key")),"ZalvoDor.Library.v1"u8.ToArray(),DataProtectionScope.CurrentUser));
   using var db=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=CaptureLibrary.FilePath,Password=password,Pooling=false}.ConnectionString);db.Open();
   using var command=db.CreateCommand();
   foreach(string shape in new[]{"unsupported-version","malformed-json","unknown-redaction","numeric-unknown-shape","corrupt-base"})
   {
    // Each case starts from valid marks and breaks one thing: a lone brace, a renamed or numeric
    // shape, version 999, or a base image cut to the first 12 PNG bytes.
    string payload=shape=="malformed-json"?"{":MarksFormat.Write(rich.State.Items);
    if(shape=="unknown-redaction") payload=payload.Replace("Redact","FutureRedaction");
    if(shape=="numeric-unknown-shape") payload=payload.Replace("Redact","999");
    command.Parameters.Clear();
    command.CommandText="UPDATE capture_marks SET version=$v, marks=$marks, base_image=$base WHERE capture_id=$id";
    command.Parameters.AddWithValue("$id",id);command.Parameters.AddWithValue("$v",shape=="unsupported-version"?999:1);
    command.Parameters.AddWithValue("$marks",payload);
    command.Parameters.AddWithValue("$base",shape=="corrupt-base"?ImageOutput.EncodePng(original)[..12]:DBNull.Value);
    command.ExecuteNonQuery();App.Instance.OpenLibraryCapture(item);
    var doc=App.Instance.Document;AssertBlack(doc.Render());AssertBlack(doc.Original);
    // Without undo, no step can go back to the unredacted pixels.
    if(doc.CanUndo||doc.Recovery!=AlbumRecovery.Flattened) throw new InvalidOperationException("Recovery exposed an original or undo state.");
    ImageOutput.Save(doc.Render(),Path.Combine(folder,shape+".png"),90,true);AssertBlack(ImageOutput.Load(Path.Combine(folder,shape+".png")));
    // A new mark is added and saved to a file, to show that saving a recovered document does not
    // rewrite the stored metadata.
    doc.Add(new StepAnnotation(new Point(1,1),1,Colors.Red,1));doc.FilePath=Path.Combine(folder,shape+"-edited.png");
    ImageOutput.Save(doc.Render(),doc.FilePath,90,true);doc.MarkSaved();App.Instance.DocumentSavedToFile(doc);
    if(!App.Instance.SetDocument(null)) throw new InvalidOperationException("A saved recovery could not close.");
    using var same=db.CreateCommand();same.CommandText="SELECT marks FROM capture_marks WHERE capture_id=$id";same.Parameters.AddWithValue("$id",id);
    if((string)same.ExecuteScalar()!=payload) throw new InvalidOperationException("Recovery rewrote unsupported metadata.");
    AssertBlack(CaptureLibrary.LoadOutput(item));report.Add(shape+" flattened editor/export, no original in undo, metadata preserved PASS");
   }
   App.Instance.RecoverLibraryOriginal(item);
   if(App.Instance.Document.Recovery!=AlbumRecovery.Original||App.Instance.Document.Image.PixelWidth!=2) throw new InvalidOperationException("Explicit original recovery did not open a separate copy.");
   AssertSolid(App.Instance.Document.Render(),255);App.Instance.SetDocument(null);
   command.Parameters.Clear();command.CommandText="UPDATE capture_marks SET output_image=x'000102' WHERE capture_id=$id";
   // Only InvalidDataException counts as a refusal; any other exception reaches the catch and
   // fails the test.
   command.Parameters.AddWithValue("$id",id);command.ExecuteNonQuery();bool rejected=false;try{App.Instance.OpenLibraryCapture(item);}catch(InvalidDataException){rejected=true;}
   if(!rejected||App.Instance.Document!=null) throw new InvalidOperationException("Unreadable flattened output opened original content.");
   report.Add("corrupt flattened output refused; explicit original recovery remains separate PASS");code=0;
  }
  catch(Exception e){report.Add(e.ToString());}finally{CaptureLibrary.Close();File.WriteAllLines(Path.Combine(folder,"privacy-recovery-report.txt"),report);}
  // Shutdown runs after the finally block, so the report is already written.
  App.Instance.Shutdown(code);return true;
 }
 static void AssertBlack(BitmapSource image) => AssertSolid(image,0);
 static void AssertSolid(BitmapSource image,byte shade)
 {
  // Converting to Bgra32 first lets a single byte loop check any source format.
  int stride=image.PixelWidth*4;var pixels=new byte[stride*image.PixelHeight];new FormatConvertedBitmap(image,PixelFormats.Bgra32,null,0).CopyPixels(pixels,stride,0);
  for(int i=0;i<pixels.Length;i+=4)
   if(pixels[i]!=shade||pixels[i+1]!=shade||pixels[i+2]!=shade||pixels[i+3]!=255)
    throw new InvalidOperationException("The editor pixels differ from the required safe or explicit recovery result.");
 }
}
