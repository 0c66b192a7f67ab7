/*
 * Runs a scripted self-check of the main window when the process starts with a self-test switch
 * and a new folder path, then shuts the app down with exit code 0 on success or 1 on the first
 * failure. TryRun recognizes the switch and starts RunAsync without awaiting it. RunAsync points
 * settings and the capture library at subfolders of that folder, seeds twelve captures and an
 * editor document, and shows MainWindow off-screen. It then runs a fixed sequence of checks, each
 * throwing InvalidOperationException on a mismatch; later checks rely on the dock sides, document
 * and collection choices left by earlier ones. Passing checks append lines to a report, and a
 * failure appends the exception text; the report is written to image-menu-report.txt in the
 * folder. Visuals, Descendants and LatestContextMenu walk visual trees, menu item trees and open
 * popups for the checks.
 */
using TorriTor.Layout;
using ZalvoDor.Editor;
using ZalvoDor.Services;
using System.Reflection;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
namespace ZalvoDor.Shell
{
internal static class SelfTestImageMenus
{
 /// <summary>
 /// Returns true and starts a run only for the two recognized switches; for example
 /// "--selftest-rail D:\out" runs the rail-only path. The Task from RunAsync is discarded, so the
 /// run continues on the caller's synchronization context and ends by shutting the app down itself.
 /// "--show" anywhere in args keeps the window open at the end until it is closed.
 /// </summary>
 internal static bool TryRun(string[] args)
 {
  // && binds tighter than ||, so this reads as: fewer than two arguments, or a first argument that
  // is neither switch.
  if(args.Length<2||args[0]!="--selftest-image-menus"&&args[0]!="--selftest-rail")return false;
  // GetFullPath resolves a relative folder against the current directory before any file work
  // starts.
  RunAsync(Path.GetFullPath(args[1]),args.Contains("--show"),args[0]=="--selftest-rail");
  return true;
 }
 /// <summary>
 /// Everything runs inside one try block, so the first thrown check ends the run. The finally block
 /// always closes the window, writes the report if the folder was created, and shuts down with the
 /// current exit code.
 /// </summary>
 static async Task RunAsync(string folder,bool show,bool railOnly)
 {
  // code stays 1 unless the last full-mode check or the rail-only branch passes, so any escaped
  // exception exits with 1. reportPath is null until the folder is created, so a failure before
  // that point writes no report.
  int code=1;MainWindow? window=null;string? reportPath=null;
  // The report always starts with these four hypothesis lines, and PASS lines or the exception
  // text follow them.
  var report=new List<string>{
   "H1: The old left-edge assertion assumes a hidden album pane; the restored pane places the rail between the pane and body.",
   "H2: The album inherited the editor's top side; public side and orientation checks distinguish this from the expected inset.",
   "H3: A delayed layout leaves stale positions; settled bounds must preserve pane, rail, body ordering and visible chevron.",
   "H4: The exact rail-order fixture predates Search and New collection; both controls must participate in reversal."
  };
  try{
   // The folder must not exist yet, so settings, library files and PNGs from an earlier run cannot
   // affect this one. An existing folder throws before reportPath is set, so no report is written
   // in that case.
   if(Directory.Exists(folder))throw new InvalidOperationException("Use a new image-menu test folder.");
   Directory.CreateDirectory(folder);reportPath=Path.Combine(folder,"image-menu-report.txt");
   // Settings and the library are redirected before the kit, locale or window reads them.
   Settings.UseFolder(Path.Combine(folder,"settings"));
   // Rail-only mode seeds the two saved rail preferences with opposite values; the later
   // Side==Right check on the strip dock is measured against this seed.
   if(railOnly){Settings.SetBool("RailAtRight",false);Settings.SetBool("LibraryRailAtRight",true);}
   CaptureLibrary.UseFolder(Path.Combine(folder,"library"));
   CaptureLibrary.BackgroundWork=false;
   // The locale is fixed to en-US because later checks compare against literal English text such
   // as "3 captures", "Ctrl+C" and "Ctrl+Shift+S".
   App.InitializeKit();LocaleManager.Apply(Locale.EnUS);
   // A 640×400 BGRA buffer takes 4 bytes per pixel, 1,024,000 bytes in all. Every pixel is set to
   // the same colour with alpha 255, so the image is fully opaque.
   var pixels=new byte[640*400*4];
   for(int i=0;i<pixels.Length;i+=4){pixels[i]=110;pixels[i+1]=65;pixels[i+2]=35;pixels[i+3]=255;}
   // The stride is 2560 because 640 pixels × 4 bytes make one row. Freezing makes the bitmap
   // read-only, so the same instance can be shared by the library, the document and the drop file.
   var image=BitmapSource.Create(640,400,96,96,PixelFormats.Bgra32,null,pixels,2560);image.Freeze();
   if(!CaptureLibrary.OpenAuto())throw new InvalidOperationException("The scratch library did not open.");
   // This adds twelve captures stamped one minute apart going backwards from now, with "Picture 0"
   // the newest. The collection check later moves the first three items that Items() returns.
   for(int i=0;i<12;i++)CaptureLibrary.AddNow(image,DateTime.Now.AddMinutes(-i),"window","Picture "+i,null);
   var doc=new ZalvoDor.Editor.EditorDocument(image);App.Instance.SetDocument(doc);
   // The window sits at -20000,-20000 and is not activated, so it lays out and renders without
   // appearing on screen or taking focus. The later half-width position checks compare against
   // this 1100-pixel width, which puts the midpoint at 550.
   window=new MainWindow{ShowActivated=false,Left=-20000,Top=-20000,Width=1100,Height=800,
    WindowStartupLocation=WindowStartupLocation.Manual};window.Show();
   // The short delay lets the first layout and render pass finish before anything is measured.
   await Task.Delay(200);
   // CheckImageTransfers swaps the current document several times and restores the original before
   // it returns.
   if(!railOnly)CheckImageTransfers(window,image,folder,report);
   if(railOnly)
   {
    var icons=(StackPanel)window.FindName("RailStack");
    // This visits four cases: Left and then Right, each first expanded and then minimized.
    foreach(var side in new[]{DockSide.Left,DockSide.Right})
    {
     window.TestNavigationDock.DockTo(side);
     foreach(bool minimized in new[]{false,true})
     {
      window.TestNavigationDock.IsMinimized=minimized;
      window.UpdateLayout();
      // The docking chevron is identified by structure as the one Button whose parent Grid also
      // holds the rail stack. Single throws if no button or more than one button matches.
      var docking=Visuals(window.TestNavigationDock).OfType<Button>().Single(button=>
       button.Parent is Grid grid&&grid.Children.Contains(icons));
      var docked=docking.TranslatePoint(new Point(),window);
      var navigation=icons.TranslatePoint(new Point(),window);
      // Both points are in window coordinates, and the chevron's bottom edge must lie above the
      // icons' top. For example, a chevron at Y=10 with height 30 ends at 40, so icons starting at
      // Y=40 already count as swapped.
      if(docked.Y+docking.ActualHeight>=navigation.Y)
       throw new InvalidOperationException("Rail ends are swapped: "+side+", minimized="+minimized);
      // Each case is saved as a window-sized PNG, rounded up to whole pixels and named like
      // "Left-False.png".
      var railShot=new RenderTargetBitmap((int)Math.Ceiling(window.ActualWidth),(int)Math.Ceiling(window.ActualHeight),96,96,PixelFormats.Pbgra32);
      railShot.Render((Visual)window.Content);
      ImageOutput.SavePng(railShot,Path.Combine(folder,side+"-"+minimized+".png"));
      report.Add("Fixed rail ends: "+side+", minimized="+minimized+" PASS");
     }
    }
    // Raising Opened directly runs the menu's opening handlers without showing a popup, so the
    // item list reflects the current state.
    icons.ContextMenu.RaiseEvent(new RoutedEventArgs(ContextMenu.OpenedEvent));
    if(icons.ContextMenu.Items.OfType<MenuItem>().Any(item=>Equals(item.Header,LocaleManager.Loc("Str_Rail_Flip"))))
     throw new InvalidOperationException("The rail-flip command is still present.");
    // After the document is cleared and the app has had a short wait, the strip dock must be on
    // the right, matching the LibraryRailAtRight value seeded at startup.
    App.Instance.SetDocument(null);await Task.Delay(100);
    if(window.TestStripDock.Side!=DockSide.Right)
     throw new InvalidOperationException("A saved flip still moves the library rail.");
    // Returning from inside try still runs finally, which writes the report and shuts down with
    // code 0.
    report.Add("Removed menu command and ignored saved flip preferences PASS");code=0;return;
   }
   // This check runs only while Windows high contrast is on; otherwise it adds no report line.
   if(SystemParameters.HighContrast)
   {
    var host=(FrameworkElement)window.FindName("FrameHost");
    var contrast=new RenderTargetBitmap((int)Math.Ceiling(host.ActualWidth),(int)Math.Ceiling(host.ActualHeight),96,96,PixelFormats.Pbgra32);
    contrast.Render(host);
    var pixel=new byte[4];
    // Samples the top-centre pixel of FrameHost. Pbgra32 stores bytes as B, G, R, A, hence the
    // comparison against WindowTextColor's B, G and R with full alpha.
    contrast.CopyPixels(new Int32Rect(contrast.PixelWidth/2,0,1,1),pixel,4,0);
    var border=SystemColors.WindowTextColor;
    if(pixel[0]!=border.B||pixel[1]!=border.G||pixel[2]!=border.R||pixel[3]!=255)
     throw new InvalidOperationException("The contrast theme must draw the outer app border in Windows text color.");
    ImageOutput.SavePng(contrast,Path.Combine(folder,"contrast-window.png"));
    report.Add("Windows contrast theme: visible outer app border PASS");
   }
   window.TestStripDock.DockTo(DockSide.Top);window.UpdateLayout();
   var contentPane=(FrameworkElement)window.FindName("ContentPane");
   // The content pane's left edge is measured relative to the strip dock and must be 0 within 0.01
   // pixels.
   var contentPaneLeft=contentPane.TranslatePoint(new Point(),window.TestStripDock).X;
   if(Math.Abs(contentPaneLeft)>.01)
    throw new InvalidOperationException("The editor must not add a second gutter beside the collection sidebar; actual="+contentPaneLeft);
   report.Add("Editor keeps the collection sidebar without a duplicate inner gutter PASS");
   // A resize edge is its pane, not whatever control happens to be under its sloppy hit-target.
   foreach(var side in new[]{DockSide.Top,DockSide.Left,DockSide.Right,DockSide.Bottom})
   {
    // Top and Bottom are checked on the strip dock, and Left and Right on the navigation dock.
    var resizeHost=side is DockSide.Top or DockSide.Bottom?window.TestStripDock:window.TestNavigationDock;
    resizeHost.DockTo(side);window.UpdateLayout();
    var pane=(FrameworkElement)resizeHost.Pane;
    // A splitter counts only if its nearest DockHost ancestor is this host, so splitters belonging
    // to nested dock hosts are excluded. Single throws if zero or several qualify.
    var resizeGrip=Visuals(resizeHost).OfType<GridSplitter>().Single(splitter=>
    {
     var owner=VisualTreeHelper.GetParent(splitter);
     while(owner!=null&&!(owner is DockHost))owner=VisualTreeHelper.GetParent(owner);
     return owner==resizeHost;
    });
    var resizeHandle=resizeGrip.TranslatePoint(new Point(resizeGrip.ActualWidth/2,resizeGrip.ActualHeight/2),window);
    // This hit-tests the splitter's centre in window coordinates and walks up to the nearest
    // GridSplitter. Any other splitter, or none at all, means something else is receiving the
    // pointer there.
    var hit=window.InputHitTest(resizeHandle) as DependencyObject;
    while(hit!=null&&!(hit is GridSplitter))hit=VisualTreeHelper.GetParent(hit);
    if(hit!=resizeGrip)
     throw new InvalidOperationException(side+" resize handle is covered by "+window.InputHitTest(resizeHandle)?.GetType().Name
      +"; hit="+(window.InputHitTest(resizeHandle) as FrameworkElement)?.Name
      +"; bounds="+resizeHandle+" "+resizeGrip.RenderSize+"; enabled="+resizeGrip.IsEnabled
      +"; visible="+resizeGrip.IsVisible+".");
    // The start size is taken along the resize axis: height for a horizontal dock and width for a
    // vertical one.
    double start=resizeHost.IsHorizontal?pane.ActualHeight:pane.ActualWidth;
    // The splitter is focused and then sent a synthetic Down or Right key-down, which a
    // GridSplitter handles by moving. A change of less than 1 pixel along the same axis counts as
    // no resize.
    resizeGrip.Focus();resizeGrip.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice,PresentationSource.FromVisual(resizeGrip)!,0,
     resizeHost.IsHorizontal?Key.Down:Key.Right){RoutedEvent=Keyboard.KeyDownEvent});window.UpdateLayout();
    if(Math.Abs((resizeHost.IsHorizontal?pane.ActualHeight:pane.ActualWidth)-start)<1)
     throw new InvalidOperationException(side+" resize handle cannot resize its pane.");
   }
   // Top and Left are restored because the checks that follow assume these dock sides.
   window.TestStripDock.DockTo(DockSide.Top);window.TestNavigationDock.DockTo(DockSide.Left);
   report.Add("Resize handles: hit target and working pane resize on all four edges PASS");
   var rail=(StackPanel)window.FindName("RailStack");
   // The button is found by its automation name, compared to the localized Str_Dock_Menu text.
   // SingleOrDefault returns null when nothing matches and throws when more than one button
   // matches.
   var dockButton=rail.Children.OfType<Button>().SingleOrDefault(button=>AutomationProperties.GetName(button)==LocaleManager.Loc("Str_Dock_Menu"));
   if(dockButton==null||!dockButton.IsVisible)throw new InvalidOperationException("Strip position must be available in the rail.");
   report.Add("Collection-strip position button: available in rail PASS");
   var footerStrips=(StackPanel)window.FindName("FooterStripControls");
   // The footer must be visible and have exactly one checked RadioButton; zero checked or two
   // checked both fail.
   if(!footerStrips.IsVisible||footerStrips.Children.OfType<RadioButton>().Count(button=>button.IsChecked==true)!=1)
    throw new InvalidOperationException("The footer must mark the displayed collection-strip view.");
   report.Add("Footer: displayed collection-strip view is marked PASS");
   var leftBar=(Panel)window.FindName("LeftBar");var rightBar=(Panel)window.FindName("RightBar");
   // A left bar taller than 50 pixels is taken as a wrapped second row, and an empty right bar
   // means annotations are missing.
   if(leftBar.ActualHeight>50||rightBar.Children.Count==0)throw new InvalidOperationException("The toolbar must have one row with annotations on the right.");
   report.Add("Toolbar: one row with file actions left and annotations right PASS");
   // The pattern reads as Name is ("RecentBtn" or … ), so any visible left-bar button with one of
   // these names fails.
   if(leftBar.Children.OfType<Button>().Any(b=>b.IsVisible&&b.Name is "RecentBtn" or "SaveAsBtn" or "FitBtn" or "ActualSizeBtn" or "CollectionPickerBtn"))
    throw new InvalidOperationException("The compact toolbar must group file actions and leave collection and zoom in the footer.");
   var collectionPicker=(Button)window.FindName("CollectionPickerBtn");
   if(collectionPicker.IsVisible)throw new InvalidOperationException("The footer must not repeat the toolbar's collection dropdown.");
   var libraryStrip=window.TestStrip;
   var carousel=libraryStrip.TestCarousel;
   // The carousel's top must be at most 8 pixels below the strip's top.
   if(carousel.TranslatePoint(new Point(),libraryStrip).Y>8)
    throw new InvalidOperationException("The carousel must start immediately below its top padding, without a caption row.");
   report.Add("Compact toolbar: grouped file actions, no footer collection picker and no carousel header PASS");
   var settings=window.FindName("LibrarySettingsButton") as Button;
   if(settings==null||!settings.IsVisible)throw new InvalidOperationException("Library settings must be available in the title bar.");
   var location=settings.TranslatePoint(new Point(),window);
   // The button must be within the top 40 pixels and in the right half of the window, past X=550
   // at this width.
   if(location.Y>=40||location.X<=window.ActualWidth/2)throw new InvalidOperationException("Library settings must be on the right of the title bar.");
   // Retention is captured first so the check after the dialog closes can show that opening and
   // closing it leaves retention unchanged.
   string keepBefore=CaptureLibrary.Keep;
   window.TestUseModelessAlbums();
   settings.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
   // Polls every 50 ms, up to 40 times or about 2 seconds, until the album window reports open and
   // its keep combo is visible. The check below then repeats both conditions.
   for(int wait=0;wait<40&&(!window.TestAlbumsOpen||!((FrameworkElement)window.FindName("LibraryKeepCombo")).IsVisible);wait++)await Task.Delay(50);
   // Window.GetWindow must be the AlbumsDialog itself, and the in-window settings overlay must
   // stay hidden.
   if(!window.TestAlbumsOpen||!((FrameworkElement)window.FindName("LibraryKeepCombo")).IsVisible
    ||Window.GetWindow((FrameworkElement)window.FindName("LibraryKeepCombo")) is not ZalvoDor.Controls.AlbumsDialog
    ||((FrameworkElement)window.FindName("CaptureSettingsOverlay")).IsVisible)
    throw new InvalidOperationException("The title-bar button must open the album manager window.");
   window.TestCloseAlbums();
   if(CaptureLibrary.Keep!=keepBefore)throw new InvalidOperationException("Opening library settings changed retention.");
   report.Add("Library settings: right title-bar button, album manager window and unchanged retention PASS");
   var editor=(ZalvoDor.Editor.EditorCanvas)window.FindName("Editor");
   var editorStage=(FrameworkElement)window.FindName("EditorStage");
   // ?? throw makes a missing context menu fail at once instead of at the first Item lookup.
   var menu=editorStage.ContextMenu??throw new InvalidOperationException("Right-clicking the editor has no context menu.");
   // OpenMenu raises Opened before every lookup so the menu's handlers refresh enabled, checked
   // and gesture text.
   void OpenMenu(){menu.RaiseEvent(new RoutedEventArgs(ContextMenu.OpenedEvent));}
   // Item searches nested submenus by Tag, and Single throws if an id is missing or duplicated.
   MenuItem Item(string id)=>Descendants(menu).OfType<MenuItem>().Single(m=>Equals(m.Tag,id));
   // Awaiting an empty action at ContextIdle lets layout and the other dispatcher work queued at
   // higher priority run first. This same pattern follows every menu click below.
   OpenMenu();menu.IsOpen=true;await window.Dispatcher.InvokeAsync(()=>{},System.Windows.Threading.DispatcherPriority.ContextIdle);
   if(Descendants(menu).OfType<MenuItem>().Any(i=>i.Icon==null))
    throw new InvalidOperationException("Missing menu icons: "+string.Join(", ",Descendants(menu).OfType<MenuItem>().Where(i=>i.Icon==null).Select(i=>i.Header)));
   menu.IsOpen=false;
   // With a fresh document, Copy must be enabled while Undo and Redo are disabled because nothing
   // has been edited yet.
   if(Item("copy").InputGestureText!="Ctrl+C"||Item("saveas").InputGestureText!="Ctrl+Shift+S"
    ||!Item("copy").IsEnabled||Item("undo").IsEnabled||Item("redo").IsEnabled)
    throw new InvalidOperationException("The menu's actions, shortcuts or initial edit states are wrong.");
   // Adds a red rectangle from (20,20) to (120,100) with width 4. It stays in the document through
   // Undo and Redo, and the print preview later samples it at (20,20).
   doc.Add(new ZalvoDor.Editor.ShapeAnnotation(ZalvoDor.Editor.ShapeKind.Rectangle,new Point(20,20),new Point(120,100),Colors.Red,4));
   OpenMenu();Item("undo").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
   await window.Dispatcher.InvokeAsync(()=>{},System.Windows.Threading.DispatcherPriority.ContextIdle);
   // Undo must leave no items and make Redo available.
   if(doc.State.Items.Count!=0||!doc.CanRedo)throw new InvalidOperationException("Menu Undo did not undo the mark.");
   OpenMenu();Item("redo").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
   await window.Dispatcher.InvokeAsync(()=>{},System.Windows.Threading.DispatcherPriority.ContextIdle);
   if(doc.State.Items.Count!=1)throw new InvalidOperationException("Menu Redo did not restore the mark.");
   OpenMenu();Item("pen").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
   // Reopening after the click refreshes the items, so IsChecked on Pen reflects the tool that was
   // just chosen.
   await window.Dispatcher.InvokeAsync(()=>{},System.Windows.Threading.DispatcherPriority.ContextIdle);OpenMenu();
   if(editor.Tool!=ZalvoDor.Editor.ToolKind.Pen||!Item("pen").IsChecked||Item("pen").InputGestureText!="P")
    throw new InvalidOperationException("The Tools menu did not select and check the Pen tool.");
   double previousZoom=editor.Zoom;
   Item("zoomin").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
   await window.Dispatcher.InvokeAsync(()=>{},System.Windows.Threading.DispatcherPriority.ContextIdle);
   if(editor.Zoom<=previousZoom)throw new InvalidOperationException("Menu Zoom in did not zoom the image.");
   OpenMenu();Item("actualsize").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
   await window.Dispatcher.InvokeAsync(()=>{},System.Windows.Threading.DispatcherPriority.ContextIdle);
   // Actual size means a zoom of 1, within 0.001.
   if(Math.Abs(editor.Zoom-1)>.001)throw new InvalidOperationException("Menu 100% did not restore actual size.");
   OpenMenu();
   // Renders the menu's template root directly instead of its popup. Opacity is forced to 1 and
   // the margin cleared, then the root is measured at width 500 with unbounded height and arranged
   // at its desired size, so the PNG captures the menu without showing it on screen.
   menu.ApplyTemplate();var opened=(FrameworkElement)VisualTreeHelper.GetChild(menu,0);
   opened.Opacity=1;opened.Margin=new Thickness();opened.Measure(new Size(500,double.PositiveInfinity));
   opened.Arrange(new Rect(opened.DesiredSize));opened.UpdateLayout();
   var openMenu=new RenderTargetBitmap((int)Math.Ceiling(opened.ActualWidth),(int)Math.Ceiling(opened.ActualHeight),96,96,PixelFormats.Pbgra32);
   openMenu.Render(opened);ImageOutput.SavePng(openMenu,Path.Combine(folder,"editor-menu.png"));
   report.Add("Editor menu: shortcuts, enabled states, Undo, Redo, tool selection and zoom PASS");
   // Both entries are labelled "flow"; the label appears only in report and exception text, while
   // the dock side is what varies.
   foreach(var target in new[]{(DockSide.Top,"flow"),(DockSide.Bottom,"flow")})
   {
    window.TestStripDock.DockTo(target.Item1);await Task.Delay(150);
    // First picks the first visible CoverFlow in the strip, then focuses it so the key event has a
    // valid source.
    var coverFlow=Visuals(window.TestStrip).OfType<FrameworkElement>()
     .First(e=>e.IsVisible&&e is ZalvoDor.Controls.CoverFlow);coverFlow.Focus();
    // Key.Apps is the keyboard context-menu key; the menu must open from the keyboard, not only
    // from a right click.
    coverFlow.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice,PresentationSource.FromVisual(coverFlow)!,0,
     Key.Apps){RoutedEvent=Keyboard.KeyDownEvent});
    await window.Dispatcher.InvokeAsync(()=>{},System.Windows.Threading.DispatcherPriority.ContextIdle);
    // Popups get their own presentation sources, so every source's visual tree is searched.
    // SingleOrDefault throws if two context menus are open at once.
    var menuOpen=PresentationSource.CurrentSources.Cast<PresentationSource>().Where(s=>s.RootVisual!=null)
     .SelectMany(s=>Visuals(s.RootVisual)).OfType<ContextMenu>().SingleOrDefault(m=>m.IsOpen);
    if(menuOpen==null||!menuOpen.Items.OfType<MenuItem>().Any(i=>Equals(i.Header,LocaleManager.Loc("Str_Lib_Copy"))))
     throw new InvalidOperationException(target.Item2+" has no image menu through the context-menu key.");
    menuOpen.IsOpen=false;await Task.Delay(250);
    // The editor must still hold the same document instance after the strip menu closes.
    if(App.Instance.Document!=doc)throw new InvalidOperationException("Opening a strip menu replaced the editor document.");
    report.Add("Strip "+target.Item2+": context menu and unchanged editor PASS");
   }
   // The strip is docked at Top before the document is cleared, and the album layout is then
   // checked with the strip dock reporting Left.
   window.TestStripDock.DockTo(DockSide.Top);doc.MarkSaved();App.Instance.SetDocument(null);
   window.UpdateLayout();
   var dock=window.TestStripDock;var collections=window.TestStrip;
   // The album chevron is found the same way as in the rail-only branch: the Button whose parent
   // Grid holds the rail.
   var lowerDock=Visuals(dock).OfType<Button>().Single(button=>button.Parent is Grid grid&&grid.Children.Contains(rail));
   // The next four X positions are in dock coordinates. The rail must start no more than 1 pixel
   // before the strip's right edge and end no more than 1 pixel after the content pane's left
   // edge; for example, a strip ending at 240, a rail spanning 240–288 and a pane at 288 pass.
   double stripRight=collections.TranslatePoint(new Point(collections.ActualWidth,0),dock).X;
   double inlineRight=rail.TranslatePoint(new Point(),dock).X;
   double bodyLeft=rail.TranslatePoint(new Point(rail.ActualWidth,0),dock).X;
   double paneLeft=contentPane.TranslatePoint(new Point(),dock).X;
   if(dock.Side!=DockSide.Left||dock.IsHorizontal||!dock.ShowPane||!collections.IsVisible
    || rail.Orientation!=Orientation.Vertical||!lowerDock.IsVisible
    || inlineRight<stripRight-1||bodyLeft>paneLeft+1
    || lowerDock.TranslatePoint(new Point(0,lowerDock.ActualHeight),dock).Y
     >=rail.TranslatePoint(new Point(),dock).Y)
    throw new InvalidOperationException("The album must keep its visible pane on the left, its chevron above the icons, and its rail between pane and body.");
   report.Add($"Album sidebar: left pane, visible chevron and vertical rail between pane/body ({stripRight:F1}, {inlineRight:F1}, {bodyLeft:F1}, {paneLeft:F1}) PASS");
   // The editor menu is reopened with no document, so its items reflect the empty state.
   OpenMenu();
   if(Item("copy").IsEnabled||Item("save").IsEnabled||Item("undo").IsEnabled)
    throw new InvalidOperationException("Editor menu actions must be disabled without an image.");
   // Creates a collection, moves the first three items from Items() into it, and gives it a
   // lime-green colour. The border pixel check below uses that green channel.
   long focused=CaptureLibrary.CreateCollection("Resize checks");
   CaptureLibrary.Move(CaptureLibrary.Items().Take(3).Select(i=>i.Id),focused);
   CardColors.SetCollection(focused,Colors.LimeGreen);await Task.Delay(100);
   collectionPicker.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
   await window.Dispatcher.InvokeAsync(()=>{},System.Windows.Threading.DispatcherPriority.ContextIdle);
   // LatestContextMenu returns the one open popup, which here is the picker opened by the footer
   // click.
   var picker=LatestContextMenu();
   picker.Items.OfType<MenuItem>().Single(i=>Equals(i.Header,"Resize checks")).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
   picker.IsOpen=false;window.TestLibrary.TestSet("grid","collection","");await Task.Delay(150);window.UpdateLayout();
   // Counts only visible buttons whose style is the library's LibTile resource, which leaves out
   // the other buttons in the library view.
   var filtered=Visuals(window.TestLibrary).OfType<Button>().Where(b=>b.IsVisible&&b.Style==(Style)window.TestLibrary.FindResource("LibTile")).ToList();
   // The filtered view must show exactly 3 tiles and the footer must read "3 captures".
   if(filtered.Count!=3||((TextBlock)window.FindName("CollectionCountText")).Text!="3 captures")
    throw new InvalidOperationException("The footer collection choice must filter the album and update its count.");
   if(filtered.Any(b=>b.BorderThickness!=new Thickness(2)))
    throw new InvalidOperationException("Album cards must have a 2px border around every edge.");
   var card=Visuals(filtered[0]).OfType<ZalvoDor.Controls.PhotoCardBorder>().Single();
   var cardPixels=new RenderTargetBitmap((int)Math.Ceiling(card.ActualWidth),(int)Math.Ceiling(card.ActualHeight),96,96,PixelFormats.Pbgra32);
   cardPixels.Render(card);ImageOutput.SavePng(cardPixels,Path.Combine(folder,"card-two-tone-frame.png"));
   // Pairs each edge's outermost pixel with the pixel one step inward, at the middle of the left,
   // right, top and bottom edges.
   foreach(var (outerAt,innerAt) in new[]{
    (new Int32Rect(0,cardPixels.PixelHeight/2,1,1),new Int32Rect(1,cardPixels.PixelHeight/2,1,1)),
    (new Int32Rect(cardPixels.PixelWidth-1,cardPixels.PixelHeight/2,1,1),new Int32Rect(cardPixels.PixelWidth-2,cardPixels.PixelHeight/2,1,1)),
    (new Int32Rect(cardPixels.PixelWidth/2,0,1,1),new Int32Rect(cardPixels.PixelWidth/2,1,1,1)),
    (new Int32Rect(cardPixels.PixelWidth/2,cardPixels.PixelHeight-1,1,1),new Int32Rect(cardPixels.PixelWidth/2,cardPixels.PixelHeight-2,1,1))})
   {
    var outerPixel=new byte[4];var innerPixel=new byte[4];
    cardPixels.CopyPixels(outerAt,outerPixel,4,0);cardPixels.CopyPixels(innerAt,innerPixel,4,0);
    // Pbgra32 is premultiplied, so green is un-premultiplied as G*255/A; a fully transparent pixel
    // counts as 0. For example, G=100 with A=200 gives 127.5.
    double outer=outerPixel[3]==0?0:outerPixel[1]*255.0/outerPixel[3];
    double inner=innerPixel[3]==0?0:innerPixel[1]*255.0/innerPixel[3];
    // The outer green must exceed the inner green by at least 20; for example, outer 205 with
    // inner 190 fails because 205 < 210.
    if(outer<inner+20)
     throw new InvalidOperationException($"Every card edge needs an accent outer pixel and a darker inner pixel: {outerAt}, outer={string.Join(',',outerPixel)}, inner={string.Join(',',innerPixel)}.");
   }
   report.Add("Album: footer collection filter, matching count and full 2px card border PASS");
   // Reopens the picker and picks Str_Strip_All so the filter no longer restricts later views.
   collectionPicker.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
   await window.Dispatcher.InvokeAsync(()=>{},System.Windows.Threading.DispatcherPriority.ContextIdle);
   picker=LatestContextMenu();
   picker.Items.OfType<MenuItem>().Single(i=>Equals(i.Header,LocaleManager.Loc("Str_Strip_All"))).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
   picker.IsOpen=false;
   // Restoring the document must bring back the strip docked at Top that was set before it was
   // cleared.
   App.Instance.SetDocument(doc);await Task.Delay(100);
   if(window.TestStripDock.Side!=DockSide.Top)throw new InvalidOperationException("Returning to the editor must preserve its saved top strip.");
   // Docks navigation to the Right; the rail's left edge must then be in the right half of the
   // window.
   window.TestNavigationDock.DockTo(DockSide.Right);window.UpdateLayout();
   if(rail.TranslatePoint(new Point(),window).X<window.ActualWidth/2)
    throw new InvalidOperationException("The horizontal rail must stay on the right after the editor reopens.");
   // The "hide" item toggles the toolbar: the first click hides it, and the click after the
   // overflow check shows it again.
   var hide=((ContextMenu)window.FindName("ToolbarMenu")).Items.OfType<MenuItem>().Single(m=>Equals(m.Tag,"hide"));
   hide.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
   var overflow=(Button)window.FindName("ToolbarOverflowButton");window.UpdateLayout();
   if(!overflow.IsVisible||((FrameworkElement)window.FindName("ToolbarGrid")).IsVisible)
    throw new InvalidOperationException("A hidden toolbar must have a visible title-bar overflow.");
   // The overflow click opens MoreMenu, and each of the five localized headers must appear among
   // its top-level items.
   overflow.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
   var more=(ContextMenu)window.FindName("MoreMenu");
   foreach(var key in new[]{"Str_Btn_Capture","Str_Btn_Print","Str_Tool_Pen","Str_Btn_Color","Str_Btn_Width"})
    if(!more.Items.OfType<MenuItem>().Any(m=>Equals(m.Header,LocaleManager.Loc(key))))
     throw new InvalidOperationException("The hidden toolbar lost "+key);
   more.IsOpen=false;hide.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
   report.Add("Rail and toolbar: fixed right end survives layout; hidden actions remain in title-bar overflow PASS");
   var railMenu=rail.ContextMenu;
   void OpenRailMenu(){railMenu.RaiseEvent(new RoutedEventArgs(ContextMenu.OpenedEvent));}
   // RailMenu matches only items that are Visible, so collapsed entries count as absent.
   bool RailMenu(string key)=>railMenu.Items.OfType<MenuItem>().Any(m=>m.Visibility==Visibility.Visible&&Equals(m.Header,LocaleManager.Loc(key)));
   OpenRailMenu();
   if(railMenu.Items.OfType<MenuItem>().Any(m=>Equals(m.Header,LocaleManager.Loc("Str_Rail_Flip"))))
    throw new InvalidOperationException("The removed rail-flip command is still present.");
   window.UpdateLayout();
   if(rail.TranslatePoint(new Point(),window).X<window.ActualWidth/2)
    throw new InvalidOperationException("The horizontal rail must stay on the right.");
   var themeButton=(Button)window.FindName("ThemeButton");
   themeButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
   var themeMenu=(ContextMenu)window.FindName("ThemeMenu");
   // The flyout must be open with custom placement and must not be anchored to the theme button
   // itself.
   if(!themeMenu.IsOpen||themeMenu.Placement!=PlacementMode.Custom||themeMenu.PlacementTarget==themeButton)
    throw new InvalidOperationException("The theme flyout does not open in the content pane's corner.");
   themeMenu.IsOpen=false;
   // Lists the exact order of rail children, starting with the dock button found earlier;
   // SequenceEqual also fails if a child is extra or missing.
   var expectedRail=new FrameworkElement[]{dockButton,
    (Button)window.FindName("LibrarySearchButton"),(Button)window.FindName("NewCollectionButton"),
    (Button)window.FindName("CaptureSettingsButton"),(Button)window.FindName("VideoSettingsButton"),
    (Button)window.FindName("QrReadingButton"),
    (Button)window.FindName("ShortcutsButton"),(Button)window.FindName("LangButton"),themeButton};
   if(!rail.Children.Cast<UIElement>().SequenceEqual(expectedRail))
    throw new InvalidOperationException("Rail order must put app controls before Shortcuts, Language and Theme.");
   OpenRailMenu();
   // The rail menu must hide reverse, grid-view and dock-top entries and show dock-left and
   // compact-sidebar entries.
   if(RailMenu("Str_Rail_Reverse")||RailMenu("Str_Lib_ViewGrid")||RailMenu("Str_Dock_Top")||!RailMenu("Str_Dock_Left")
    ||!RailMenu("Str_Sidebar_Compact"))
    throw new InvalidOperationException("The rail menu must hold the sidebar's options and nothing from the content area or carousel.");
   if(!rail.Children.Cast<UIElement>().SequenceEqual(expectedRail)
    ||rail.TranslatePoint(new Point(),window).X<window.ActualWidth/2)
    throw new InvalidOperationException("The rail must keep every control at the fixed right end.");
   report.Add("Rail menu: fixed ends, sidebar options only and theme flyout in the pane corner PASS");
   // The preview receives doc.Render(), which still includes the red rectangle added earlier and
   // restored by Redo.
   var printPreview=new ZalvoDor.Controls.PrintPreviewWindow(window,doc.Render(),"Edited screenshot");
   printPreview.Show();await Task.Delay(100);
   var previewImage=Visuals(printPreview).OfType<Image>().Single(i=>AutomationProperties.GetName(i)=="Edited screenshot").Source as BitmapSource;
   if(previewImage==null||previewImage.PixelWidth!=640)
    throw new InvalidOperationException("The print preview did not show the edited screenshot.");
   // Pixel (20,20) is the rectangle's corner on its 4-pixel red stroke. In BGRA order, index 2 is
   // red and must be at least 200, and index 1 is green and must be at most 80.
   var previewPixel=new byte[4];previewImage.CopyPixels(new Int32Rect(20,20,1,1),previewPixel,4,0);
   if(previewPixel[2]<200||previewPixel[1]>80)
    throw new InvalidOperationException("The print preview lost the red annotation.");
   var previewRender=new RenderTargetBitmap((int)printPreview.ActualWidth,(int)printPreview.ActualHeight,96,96,PixelFormats.Pbgra32);
   previewRender.Render((Visual)printPreview.Content);ImageOutput.SavePng(previewRender,Path.Combine(folder,"print-preview.png"));
   printPreview.Close();
   // Printed must stay false after the preview closes without a print action.
   if(printPreview.Printed)throw new InvalidOperationException("Closing print preview sent a job.");
   report.Add("Print preview: edited image and red annotation visible; closing does not print PASS");
   ZalvoDor.Controls.ColorPickerDialog? colorPicker=null;var originalColor=editor.Color;
   void Pick()=>colorPicker=Application.Current.Windows.OfType<ZalvoDor.Controls.ColorPickerDialog>().SingleOrDefault();
   // Queued before the click, this callback waits 200 ms, stores the single open ColorPickerDialog
   // in colorPicker and closes it, which acts as Cancel.
   window.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,(Action)(async()=>
   {
    await Task.Delay(200);Pick();colorPicker?.Close();
   }));
   ((Button)window.FindName("ColorBtn")).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
   // The 350 ms wait outlasts the callback's 200 ms delay before the result is checked.
   await Task.Delay(350);
   // A non-null colorPicker shows the dialog opened, and an unchanged colour shows that closing it
   // kept the original colour.
   if(colorPicker==null||editor.Color!=originalColor)throw new InvalidOperationException("Annotation color must open the full family picker and preserve the color when canceled.");
   if(leftBar.Children.OfType<Button>().Concat(rightBar.Children.OfType<Button>()).Any(b=>b.Name=="LibraryBtn"&&b.IsVisible))
    throw new InvalidOperationException("Library views belong in the footer, without a duplicate toolbar button.");
   report.Add("Annotation color: full family picker and unchanged color after Cancel PASS");
   // Switches to the Dark theme with the Red accent; the active pen icon and the carousel's "pill"
   // slider must both use RGB 234,82,76.
   ThemeManager.Apply(Theme.Dark);ThemeManager.ApplyAccent(Theme.Dark,Accent.Red);window.UpdateLayout();
   var activeTool=((Control)window.FindName("ToolPenBtn")).Foreground as SolidColorBrush;
   if(activeTool==null||activeTool.Color!=Color.FromRgb(234,82,76))
    throw new InvalidOperationException("Dark Red active tool icons must use the deeper red accent.");
   var slider=Visuals(window.TestStrip).OfType<Border>().Single(b=>b.Name=="pill");
   var fill=slider.Background as SolidColorBrush;
   if(fill==null||fill.Color!=Color.FromRgb(234,82,76))
    throw new InvalidOperationException("The Dark Red carousel slider must use the deeper red accent.");
   var redEditorShot=new RenderTargetBitmap((int)Math.Ceiling(window.ActualWidth),(int)Math.Ceiling(window.ActualHeight),96,96,PixelFormats.Pbgra32);
   redEditorShot.Render((Visual)window.Content);ImageOutput.SavePng(redEditorShot,Path.Combine(folder,"compact-editor-red.png"));
   report.Add("Dark Red active tool: deeper red accent PASS");
   // The report is written here on success and written again in finally, along with any later
   // lines.
   File.WriteAllLines(reportPath,report);
   if(show)
   {
    // With --show, the window moves on-screen and the run waits for it to be closed. window is
    // then set to null so finally does not close it a second time.
    var closed=new TaskCompletionSource();window.Closed+=(_,_)=>closed.SetResult();
    window.Left=120;window.Top=80;await closed.Task;window=null;
   }
   code=0;
  }catch(Exception ex){report.Add(ex.ToString());}
  finally{window?.Close();if(reportPath!=null)File.WriteAllLines(reportPath,report);App.Instance.Shutdown(code);}
 }
 /// <summary>
 /// Drops dropped.png as a file path, which must open it as the document, while a text drop must
 /// return false and leave the document unchanged. A black redaction from (10,10) to (40,40) is
 /// then exported through a drag transfer and reopened; the export must be 640×400 and black at
 /// (20,20). Disposing the transfer must delete the export, keep the original file and leave the
 /// edits unsaved. With no document, the same drop must add exactly one library item without
 /// opening an editor, and the original document is restored at the end.
 /// </summary>
 static void CheckImageTransfers(MainWindow window,BitmapSource image,string folder,List<string> report)
 {
  // Shell imports file paths, not in-memory bitmaps.
  string supported=Path.Combine(folder,"dropped.png");ImageOutput.SavePng(image,supported);
  // The FileDrop format carries a string array of paths, here one saved PNG.
  var dropped=new DataObject(DataFormats.FileDrop,new[]{supported});
  var beforeDrop=App.Instance.Document;
  if(!window.DropImages(dropped)||App.Instance.Document?.FilePath!=supported)
   throw new InvalidOperationException("A dropped file must open through the editor's image boundary.");
  var dropDoc=App.Instance.Document!;
  if(window.DropImages(new DataObject(DataFormats.Text,"not an image"))||dropDoc!=App.Instance.Document)
   throw new InvalidOperationException("Unsupported drops must preserve the document.");
  dropDoc.Add(new ZalvoDor.Editor.ShapeAnnotation(ShapeKind.Redact,new Point(10,10),new Point(40,40),Colors.Black,1));
  string exported;
  // The end of this using block disposes the transfer, and the File.Exists(exported) check after
  // it relies on that disposal.
  using(var transfer=ImageDrag.CreateTransfer(dropDoc.Render()))
  {
   var data=new DataObject(transfer.Data);
   report.Add("Native image transfer formats: "+string.Join(", ",data.GetFormats()));
   if(data.GetData(DataFormats.FileDrop) is not string[] files||files.Length!=1)
    throw new InvalidOperationException("A dragged image must offer a shell file drop.");
   // Pixel (20,20) lies inside the 10–40 redaction square, so B, G and R must be 0 with alpha 255.
   exported=files[0];var reopened=ImageOutput.Load(exported);var pixel=new byte[4];
   reopened.CopyPixels(new Int32Rect(20,20,1,1),pixel,4,0);
   if(reopened.PixelWidth!=640||reopened.PixelHeight!=400||pixel[0]!=0||pixel[1]!=0||pixel[2]!=0||pixel[3]!=255)
    throw new InvalidOperationException("Drag export must preserve full resolution and current annotations.");
  }
  // A canceled native transfer must not leave abandoned export files behind.
  if(File.Exists(exported)||!File.Exists(supported)||!dropDoc.Dirty)
   throw new InvalidOperationException("Canceling a drag must remove its export and preserve the original image and edits.");
  // The document is marked saved and cleared, so the next drop goes to the album instead of the
  // editor.
  dropDoc.MarkSaved();App.Instance.SetDocument(null);
  int itemsBeforeAlbumDrop=CaptureLibrary.Items().Count;
  if(!window.DropImages(dropped)||CaptureLibrary.Items().Count!=itemsBeforeAlbumDrop+1||App.Instance.Document!=null)
   throw new InvalidOperationException("Dropping into the album must import without opening an editor.");
  App.Instance.SetDocument(beforeDrop);
  report.Add("Image transfers: file drop opens editor, album drop imports, unsupported data ignored, full-size annotated shell export and cancellation cleanup PASS");
 }
 /// <summary>
 /// Yields items depth-first in pre-order, recursing into any item that is itself an ItemsControl,
 /// such as a submenu. Plain data items are yielded but not descended.
 /// </summary>
 static IEnumerable<object> Descendants(ItemsControl parent)
 {
  foreach(object item in parent.Items)
  {
   yield return item;if(item is ItemsControl child)foreach(object d in Descendants(child))yield return d;
  }
 }
 /// <summary>
 /// Yields the root and then every visual descendant in depth-first pre-order through recursive
 /// iterators.
 /// </summary>
 static IEnumerable<DependencyObject> Visuals(DependencyObject root)
 {
  yield return root;for(int i=0;i<VisualTreeHelper.GetChildrenCount(root);i++)foreach(var d in Visuals(VisualTreeHelper.GetChild(root,i)))yield return d;
 }
 /// <summary>
 /// Single throws unless exactly one context menu is open across all presentation sources, so
 /// callers must open one menu at a time.
 /// </summary>
 internal static ContextMenu LatestContextMenu()
 {
  return PresentationSource.CurrentSources.Cast<PresentationSource>().Where(s=>s.RootVisual!=null)
   .SelectMany(s=>Visuals(s.RootVisual)).OfType<ContextMenu>().Single(m=>m.IsOpen);
 }
}
}
