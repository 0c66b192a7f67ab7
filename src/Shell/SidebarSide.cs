namespace ZalvoDor.Shell;

/// The edge of the main window a sidebar is docked to.
internal enum SidebarSide
{
    Left, Right, Top, Bottom
}
