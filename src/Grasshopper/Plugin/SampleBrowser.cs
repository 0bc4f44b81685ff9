/*
 * Lets the samples component list .gh or .ghx files from a folder and open one as an editable
 * working copy, either through a paged inline list or a popup menu. The folder is the personal
 * override when one is set, otherwise the official folder resolved from the assembly and the
 * optional app path. Messages and their failure flag go out through the notice callback, and
 * caught IO, access and operation errors become failure notices instead of propagating. The popup
 * menu is owned here and is released through Dispose.
 */
using Grasshopper;
using Grasshopper.Kernel;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;

namespace Telretec.AltaVex.Grasshopper.Plugin;

sealed class SampleBrowser(GH_Component owner, Action<string, bool> notice, Func<string?>? appPath = null):IDisposable
{
 readonly GH_Component _owner=owner;
 readonly Action<string,bool> _notice=notice;
 readonly Func<string?>? _appPath=appPath; ContextMenuStrip? _menu; IReadOnlyList<SampleFile> _files=Array.Empty<SampleFile>();
 /// <summary>
 /// Pages is the number of files divided by five, rounded up and never below one: 12 files give
 /// (12+4)/5 = 3 pages, and an empty list still counts as one page.
 /// </summary>
 internal bool Expanded{get;private set;} internal int Page{get;private set;} internal int Pages=>Math.Max(1,(_files.Count+4)/5);
 /// <summary>
 /// Names on the current page, at most five.
 /// </summary>
 internal string[] VisibleNames=>_files.Skip(Page*5).Take(5).Select(file=>file.Name).ToArray();
 internal string FolderOverride{get;set;}=""; string OfficialFolder()=>SampleLibrary.Resolve(typeof(SampleBrowser).Assembly,_appPath?.Invoke());
 string Folder()=>FolderOverride.Length>0?FolderOverride:OfficialFolder();
 internal void Collapse()=>Expanded=false;
 /// <summary>
 /// A second toggle collapses the list and clears the notice; expanding relists the folder each
 /// time and returns to the first page.
 /// </summary>
 internal void Toggle(){ if(Expanded){Collapse();_notice("",false);return;}
  try{string folder=Folder();if(!Directory.Exists(folder))throw new DirectoryNotFoundException("The samples folder is missing. Choose another folder from the component menu.");_files=SampleLibrary.List(folder);Page=0;Expanded=true;_notice("",false);}
  catch(Exception x)when(x is IOException or UnauthorizedAccessException or InvalidOperationException){_notice(x.Message,true);}
 }
 /// <summary>
 /// Clamps to the valid range: on the last page of 3 (Page 2), a direction of +1 leaves Page at 2.
 /// </summary>
 internal void ChangePage(int direction){Page=Math.Clamp(Page+direction,0,Pages-1);_notice("",false);}
 /// <summary>
 /// Row is relative to the current page, so row 1 on page 2 picks file 11; the call is ignored when
 /// collapsed or past the end of the list.
 /// </summary>
 internal void Choose(int row){int i=Page*5+row;if(!Expanded||row<0||row>=5||i>=_files.Count)return;Collapse();Open(_files[i]);}
 internal void Browse(){try{string folder=Folder();if(!Directory.Exists(folder))throw new DirectoryNotFoundException("The samples folder is missing. Choose another folder from the component menu.");
  // The previous menu is disposed before a new one replaces it, so only one menu is held at a
  // time.
  var files=SampleLibrary.List(folder);_notice(files.Count==0?"No samples available in this folder.":$"{files.Count} samples available. Choose one to open.",false);_menu?.Dispose();_menu=new ContextMenuStrip();
  // Each click handler captures its own sample; an empty folder shows one disabled item.
  if(files.Count==0)_menu.Items.Add("No samples available").Enabled=false;foreach(var sample in files){var item=_menu.Items.Add(sample.Name);item.ToolTipText=sample.Path;item.Click+=(_,_)=>Open(sample);}_menu.Show(Cursor.Position);}
  catch(Exception x)when(x is IOException or UnauthorizedAccessException or InvalidOperationException){_notice(x.Message,true);}}
 /// <summary>
 /// The folder is created if it is missing so the shell has a target to open; Win32Exception is
 /// also caught because Process.Start can raise it.
 /// </summary>
 internal void OpenFolder(bool installation=false){try{string folder=installation?DesktopInstallation.AppFolder:Folder();if(installation)OfficialFolder();Directory.CreateDirectory(folder);Process.Start(new ProcessStartInfo(folder){UseShellExecute=true});}
  catch(Exception x)when(x is IOException or UnauthorizedAccessException or InvalidOperationException or Win32Exception){_notice(x.Message,true);}}
 void Open(SampleFile sample)
 {
  string? path=null;
  // A false return from the editor becomes an exception so the catch below deletes the unused
  // working copy.
  try{path=SampleLibrary.WorkingCopy(sample.Path);if(!global::Grasshopper.Instances.DocumentEditor.ScriptAccess_OpenDocument(path))throw new InvalidDataException("Could not open the sample. Check its format and required plugins.");
   _notice("Opened an editable copy. Your saved work is kept separately.",false);}
  catch(Exception x)when(x is IOException or UnauthorizedAccessException or InvalidOperationException or InvalidDataException)
  {
   // path stays null when WorkingCopy itself failed; delete errors are ignored so the original
   // message is the one shown.
   if(path!=null)try{File.Delete(path);}catch(IOException){}catch(UnauthorizedAccessException){}
   _notice(x.Message,true);
  }
 }
 internal void AppendMenu(ToolStripDropDown menu)
 {
  menu.Items.Add(new ToolStripSeparator());
  // Records an undo event before changing the override, then collapses so a list from the old
  // folder is not left on screen.
  menu.Items.Add("Choose personal samples folder...").Click+=(_,_)=>{using FolderBrowserDialog dialog=new(){Description="Choose a folder containing .gh or .ghx samples"};
   if(dialog.ShowDialog(Instances.DocumentEditor)!=DialogResult.OK)return;_owner.RecordUndoEvent("Samples folder");FolderOverride=dialog.SelectedPath;Collapse();_notice("Personal samples folder selected.",false);};
  // Checked when no personal folder is set.
  var official=new ToolStripMenuItem("Use official samples"){Checked=FolderOverride.Length==0};
  official.Click+=(_,_)=>{_owner.RecordUndoEvent("Official samples");FolderOverride="";Collapse();_notice("Official samples selected.",false);};menu.Items.Add(official);
  menu.Items.Add("Open samples folder").Click+=(_,_)=>OpenFolder();
 }
 public void Dispose() {_menu?.Dispose();_menu=null;}
}
