/*
 * Runs a command-line self-test that shows the print preview twice: once with no owner and once
 * owned by a window pushed toward the bottom-right of the work area. Each pass measures the
 * preview HWND, its client area and its monitor's work area, and fails if the window or any
 * visible button lies outside that work area. It then moves focus through the six print settings
 * and requires each one to sit inside its scroll viewport, writing screenshots and JSON into the
 * pass's folder. Finally it sends Escape and requires the preview to close. The report and exit
 * code are written in the finally block.
 */
using ZalvoDor.Controls;
using ZalvoDor.Native;
using ZalvoDor.Services;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ZalvoDor.Shell;
internal static class SelfTestPrintWorkArea
{
 /// <summary>
 /// With MONITOR_DEFAULTTONEAREST this picks the monitor nearest the preview, and that monitor's
 /// work area is the bound every check uses.
 /// </summary>
 [DllImport("user32.dll")] static extern nint MonitorFromWindow(nint window, uint flags);
 [DllImport("user32.dll")] static extern bool GetClientRect(nint window, out ZalvoDor.Native.Win32.RECT rect);

 internal static bool TryRun(string[] args)
 {
  // The list pattern accepts exactly two arguments; the first is then compared with the switch
  // name separately.
  if(args is not [_,var root]||args[0]!="--selftest-print-workarea") return false;
  // The task is discarded so TryRun can return at once, while RunAsync keeps running on the UI
  // thread across its awaits and ends the application itself.
  _=RunAsync(Path.GetFullPath(root));return true;
 }

 static async Task RunAsync(string folder)
 {
  Directory.CreateDirectory(folder);
  // Stays 1 unless both passes finish, so any throw yields a failing exit code.
  int code=1;
  PrintPreviewWindow? preview=null;
  Window? owner=null;
  var report=new List<string>();
  try
  {
   Settings.UseFolder(Path.Combine(folder,"settings"));App.InitializeKit();
   var pixel=BitmapSource.Create(1,1,96,96,PixelFormats.Bgra32,null,new byte[]{0,0,255,255},4);
   foreach(bool owned in new[]{false,true})
   {
    string output=owned?Path.Combine(folder,"owned"):folder;Directory.CreateDirectory(output);
    if(owned)
    {
     // The owner is shown before it is moved, so it sits 200 by 160 units from the work area's
     // bottom-right corner and a preview placed beside it would overflow unless kept inside.
     owner=new Window{Title="Synthetic print owner",Width=800,Height=600,ShowInTaskbar=false,WindowStartupLocation=WindowStartupLocation.CenterScreen};
     owner.Show();owner.Left=SystemParameters.WorkArea.Right-200;owner.Top=SystemParameters.WorkArea.Bottom-160;
    }
    preview=new PrintPreviewWindow(owner,pixel,"Synthetic work-area fixture");
    // The 400 ms wait lets the window appear and lay out before anything is measured.
    preview.Show();await Task.Delay(400);preview.UpdateLayout();
    nint handle=new WindowInteropHelper(preview).Handle;
    if(!Win32.GetWindowRect(handle,out var window)) throw new InvalidOperationException("Could not measure the preview HWND.");
    if(!GetClientRect(handle,out var client)) throw new InvalidOperationException("Could not measure the preview client area.");
    // cbSize must be set before GetMonitorInfo will fill the extended structure.
    var info=new Win32.MONITORINFOEX{cbSize=Marshal.SizeOf<Win32.MONITORINFOEX>(),szDevice=""};
    if(!Win32.GetMonitorInfo(MonitorFromWindow(handle,Win32.MONITOR_DEFAULTTONEAREST),ref info)) throw new InvalidOperationException("Could not measure the monitor work area.");
    // PointToScreen already returns device pixels, so only widths and heights are scaled; a
    // 100-unit button at 150 percent becomes 150 pixels.
    var dpi=VisualTreeHelper.GetDpi(preview);
    var buttons=Descendants(preview).OfType<Button>().Where(b=>b.IsVisible).Select(b=>
    {
     var corner=b.PointToScreen(new Point(0,0));
     return new
     {
      Name=AutomationProperties.GetName(b) is{Length:>0} n?n:b.Content?.ToString(),
      corner.X,
      corner.Y,
      Width=b.ActualWidth*dpi.DpiScaleX,
      Height=b.ActualHeight*dpi.DpiScaleY
     };
    }).ToArray();
    var bitmap=new RenderTargetBitmap((int)Math.Ceiling(preview.ActualWidth*dpi.DpiScaleX),(int)Math.Ceiling(preview.ActualHeight*dpi.DpiScaleY),dpi.PixelsPerInchX,dpi.PixelsPerInchY,PixelFormats.Pbgra32);
    bitmap.Render(preview);File.WriteAllBytes(Path.Combine(output,"print-preview.png"),ImageOutput.EncodePng(bitmap));
    File.WriteAllText(Path.Combine(output,"bounds.json"),JsonSerializer.Serialize(new
    {
     OwnedByCoordinatesOnly=owned,DpiX=dpi.PixelsPerInchX,DpiY=dpi.PixelsPerInchY,
     Window=new{Left=window.Left,Top=window.Top,Right=window.Right,Bottom=window.Bottom},
     Client=new{Left=client.Left,Top=client.Top,Right=client.Right,Bottom=client.Bottom},
     WorkArea=new{Left=info.rcWork.Left,Top=info.rcWork.Top,Right=info.rcWork.Right,Bottom=info.rcWork.Bottom},
     Buttons=buttons
    },new JsonSerializerOptions{WriteIndented=true}));
    // GetWindowRect gives physical pixels, the same units as rcWork, so the two are compared
    // directly.
    if(window.Left<info.rcWork.Left||window.Top<info.rcWork.Top||window.Right>info.rcWork.Right||window.Bottom>info.rcWork.Bottom)
     throw new InvalidOperationException("Print preview extends beyond the actual monitor work area.");
    if(buttons.Any(b=>b.X<info.rcWork.Left||b.Y<info.rcWork.Top||b.X+b.Width>info.rcWork.Right||b.Y+b.Height>info.rcWork.Bottom))
     throw new InvalidOperationException("A print-preview control lies outside the work area.");
    // The settings panel is the scroll viewer whose StackPanel holds a TextBox; First throws if
    // there is none, which fails the test.
    var scroller=Descendants(preview).OfType<ScrollViewer>().First(s=>s.Content is StackPanel p&&p.Children.OfType<TextBox>().Any());
    var settings=((StackPanel)scroller.Content).Children.OfType<Control>().ToArray();
    if(settings.Length!=6) throw new InvalidOperationException("Expected six print settings.");
    var focusChecks=new List<object>();
    if(!settings[0].Focus()) throw new InvalidOperationException("Could not focus the printer setting.");
    for(int setting=0;setting<settings.Length;setting++)
    {
     // Focus moves from the previous setting by Next traversal, so any scrolling comes from the
     // real keyboard path rather than from the test.
     if(setting>0&&!settings[setting-1].MoveFocus(new TraversalRequest(FocusNavigationDirection.Next))) throw new InvalidOperationException("Print settings traversal failed.");
     await Task.Delay(50);preview.UpdateLayout();
     var control=settings[setting];
     var bounds=control.TransformToAncestor(scroller).TransformBounds(new Rect(control.RenderSize));
     // The one-pixel margin allows for rounding at the viewport edges.
     if(!control.IsKeyboardFocusWithin||bounds.Top<-1||bounds.Bottom>scroller.ActualHeight+1)
      throw new InvalidOperationException("A keyboard-focused print setting is outside its scroll viewport.");
     focusChecks.Add(new{Name=AutomationProperties.GetName(control),bounds.Top,bounds.Bottom,scroller.ViewportHeight,scroller.ExtentHeight,scroller.VerticalOffset});
    }
    File.WriteAllText(Path.Combine(output,"settings-focus.json"),JsonSerializer.Serialize(focusChecks,new JsonSerializerOptions{WriteIndented=true}));
    bitmap=new RenderTargetBitmap((int)Math.Ceiling(preview.ActualWidth*dpi.DpiScaleX),(int)Math.Ceiling(preview.ActualHeight*dpi.DpiScaleY),dpi.PixelsPerInchX,dpi.PixelsPerInchY,PixelFormats.Pbgra32);
    bitmap.Render(preview);
    File.WriteAllBytes(Path.Combine(output,"print-preview-scrolled.png"),ImageOutput.EncodePng(bitmap));
    // Escape is raised as a KeyDown routed event directly on the preview, without going through
    // real input.
    preview.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice,PresentationSource.FromVisual(preview),Environment.TickCount,Key.Escape){RoutedEvent=Keyboard.KeyDownEvent});
    if(preview.IsVisible) throw new InvalidOperationException("Escape did not close print preview.");
    // Clearing owner stops the finally block from closing it a second time.
    owner?.Close();owner=null;
    report.Add((owned?"Owned":"Ownerless")+" preview, caption, buttons and keyboard settings fit the work area; Escape closes without printing: PASS");
   }
   code=0;
  }
  catch(Exception exception){report.Add(exception.ToString());}
  finally
  {
   preview?.Close();owner?.Close();File.WriteAllLines(Path.Combine(folder,"print-workarea-report.txt"),report);Application.Current.Shutdown(code);
  }
 }
 /// <summary>
 /// Walks the visual tree depth-first, yielding the root before its children.
 /// </summary>
 static IEnumerable<DependencyObject> Descendants(DependencyObject root)
 {
  yield return root;
  for(int index=0;index<VisualTreeHelper.GetChildrenCount(root);index++)foreach(var child in Descendants(VisualTreeHelper.GetChild(root,index)))yield return child;
 }
}
