/*
 * Shows a hidden legacy Grasshopper component with two canvas buttons that forward to a
 * SampleBrowser, plus a status line fed by that browser's notice callback. SamplesAttributes lays
 * out and paints the component through SamplesAppearance and turns left clicks on a button into
 * Act calls. SamplesComponent stores the personal folder override in the document file.
 * ScreenshotViewSettings is a separate record that checks saved camera and image values, throwing
 * InvalidDataException with a user-facing message at the first failed check.
 */
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Telretec.AltaVex.Grasshopper.Plugin;

public sealed class SamplesComponent:NexoComponent
{
 readonly SampleBrowser _samples;
 internal bool Failed{get;private set;} internal string Status{get;private set;}="Browse the available .gh / .ghx files.";
 /// <summary>
 /// The notice callback stores the message and failure flag, then expires the display so the canvas
 /// repaints the status.
 /// </summary>
 public SamplesComponent():base("AltaVex Samples","Samples","Legacy sample selector. Use AltaVex Club for new definitions.","AltaVex","Help"){_samples=new SampleBrowser(this,(text,failed)=>{Status=text;Failed=failed;OnDisplayExpired(false);});}
 public override Guid ComponentGuid=>new Guid("568A8912-A57C-4F15-82A6-CCEDEEDC02C4"); public override GH_Exposure Exposure=>GH_Exposure.hidden;
 protected override Bitmap? Icon=>ComponentIcons.Get("community");
 protected override void RegisterInputParams(GH_InputParamManager p){}protected override void RegisterOutputParams(GH_OutputParamManager p){}

 /// <summary>
 /// There are no parameters, so solving only clears the message bar.
 /// </summary>
 protected override void SolveInstance(IGH_DataAccess da)=>Message=null;
 public override void CreateAttributes()=>m_attributes=new SamplesAttributes(this);
 /// <summary>
 /// Index 0 is the Browse button and any other index opens the folder; clicks are ignored while the
 /// component is locked.
 /// </summary>
 internal void Act(int index)
 {
  if(Locked)return;
  if(index==0)_samples.Browse();
  else _samples.OpenFolder();
 }

 protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
 {
  base.AppendAdditionalComponentMenuItems(menu);_samples.AppendMenu(menu);
 }
 /// <summary>
 /// The override is saved under SamplesFolder, where an empty string means the official folder.
 /// </summary>
 public override bool Write(GH_IO.Serialization.GH_IWriter writer){writer.SetString("SamplesFolder",_samples.FolderOverride);return base.Write(writer);}
 /// <summary>
 /// Documents without the key leave f empty, so they fall back to the official folder.
 /// </summary>
 public override bool Read(GH_IO.Serialization.GH_IReader reader){string f="";reader.TryGetString("SamplesFolder",ref f);_samples.FolderOverride=f;return base.Read(reader);}
 /// <summary>
 /// Releases the browser's popup menu before the component leaves the document.
 /// </summary>
 public override void RemovedFromDocument(GH_Document document){_samples.Dispose();base.RemovedFromDocument(document);}
}

sealed class SamplesAttributes(SamplesComponent owner):GH_ComponentAttributes(owner) { int _hover=-1;
 /// <summary>
 /// A fixed 246 by 215 box centred horizontally on the pivot, with its top 26 units above it; the
 /// inner bounds equal the outer ones.
 /// </summary>
 protected override void Layout(){Bounds=new RectangleF(Pivot.X-123f,Pivot.Y-26f,246f,215f);m_innerBounds=Bounds;}
 /// <summary>
 /// Paints only on the Objects channel, and the dark palette is chosen when the standard fill
 /// brightness is below 0.45.
 /// </summary>
 protected override void Render(GH_Canvas canvas,Graphics graphics,GH_CanvasChannel channel)
 { if(channel!=GH_CanvasChannel.Objects)return; SamplesAppearance.Draw(graphics,Bounds,GH_Skin.palette_normal_standard.Fill.GetBrightness()<0.45f,Selected,owner.Locked,_hover,owner.Status,owner.Failed,ComponentIcons.Get("logo")); }
 /// <summary>
 /// Hover holds the index of the button under the cursor, or -1, and the canvas is invalidated only
 /// when that value changes.
 /// </summary>
 public override GH_ObjectResponse RespondToMouseMove(GH_Canvas sender,GH_CanvasMouseEvent e){ int h=Enumerable.Range(0,2).FirstOrDefault(i=>SamplesAppearance.Button(Bounds,i).Contains(e.CanvasLocation),-1);if(h!=_hover){_hover=h;sender.Invalidate();}return base.RespondToMouseMove(sender,e); }
 /// <summary>
 /// Non-left clicks and clicks outside both buttons go to the base handler. A button click is
 /// queued with BeginInvoke so Browse or OpenFolder runs after the mouse event returns, and the
 /// event is reported as handled.
 /// </summary>
 public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender,GH_CanvasMouseEvent e){ var index=Enumerable.Range(0,2).FirstOrDefault(i=>SamplesAppearance.Button(Bounds,i).Contains(e.CanvasLocation),-1);if(e.Button!=System.Windows.Forms.MouseButtons.Left||index<0)return base.RespondToMouseDown(sender,e);sender.BeginInvoke(new Action(()=>owner.Act(index)));return GH_ObjectResponse.Handled; }
}

static class SamplesAppearance
{
 /// <summary>
 /// Buttons are 32 units tall, inset 13 on each side and stacked 40 apart starting 68 below the
 /// top: index 0 spans Top+68 to Top+100, and index 1 spans Top+108 to Top+140.
 /// </summary>
 internal static RectangleF Button(RectangleF bounds,int index)=>new(bounds.Left+13f,bounds.Top+68f+index*40,bounds.Width-26f,32f);
 internal static void Draw(Graphics graphics,RectangleF bounds,bool dark,bool selected,bool locked,int hovered,string status,bool failed,Image? logo)
 {
  // Saves the graphics state so the antialiasing set here is undone by the Restore at the end.
  var state=graphics.Save();graphics.SmoothingMode=SmoothingMode.AntiAlias;CommunityAppearance.Frame(graphics,bounds,dark,selected,"AltaVex SAMPLES",logo);
  using var font=new Font("Consolas",8.5f);using var message=new Font("Segoe UI",8f,failed?FontStyle.Bold:FontStyle.Regular);
  using SolidBrush text=new SolidBrush(Shade(dark,"15243D","ECF3FC")),muted=new SolidBrush(Shade(dark,"577087","A0B3C9")),red=new SolidBrush(Shade(dark,"AF253D","FFA7B7"));
  using var format=new StringFormat{LineAlignment=StringAlignment.Center};
  for(int i=0;i<2;i++)
  {
   var r=Button(bounds,i);using var path=CustomVariableAppearance.Rounded(r,7f);
   // The hover highlight is suppressed while locked, and locked labels use the muted brush.
   using var fill=new SolidBrush(hovered==i&&!locked?Shade(dark,"DCEAF5","2E4361"):Shade(dark,"F8FBFC","202D3D"));
   using var border=new Pen(Shade(dark,"BCD1D6","42566D"));
   graphics.FillPath(fill,path);graphics.DrawPath(border,path);
   graphics.DrawString(i==0?"Browse samples":"Open samples folder",font,locked?muted:text,new RectangleF(r.Left+13f,r.Top,r.Width-26f,r.Height),format);
  }
  // Status text sits in a 53-unit band below the buttons, drawn red and bold when failed.
  graphics.DrawString(status,message,failed?red:muted,new RectangleF(bounds.Left+13f,bounds.Top+151f,bounds.Width-26f,53f),format);
  graphics.Restore(state);
 }
 /// <summary>
 /// Both colours are hex without '#': for example, dark true with night 202D3D gives #202D3D.
 /// </summary>
 static Color Shade(bool dark,string light,string night)=>ColorTranslator.FromHtml("#"+(dark?night:light));
}

internal sealed record ScreenshotViewSettings(double[] Camera,double[] Direction,double[] Up,double[] Target,double[] Frustum,bool Parallel,Guid DisplayMode,int Width,int Height,bool Grid,bool GridAxes,bool Axes)
{
 internal void Validate()
 {
  // Each vector must hold exactly three finite numbers and the frustum exactly six; null arrays
  // fail these checks too.
  if(!Vector(Camera)||!Vector(Target)||!Vector(Direction)||!Vector(Up)||Frustum is not { Length: 6 }||!Frustum.All(double.IsFinite))throw new InvalidDataException("Saved camera data is incomplete. Save the viewport again.");
  double da=Math.Sqrt(Direction.Sum(v=>v*v)),ua=Math.Sqrt(Up.Sum(v=>v*v)),dot=Direction.Zip(Up).Sum(p=>p.First*p.Second);
  // Rejects zero-length, non-finite or nearly parallel direction and up vectors. With Direction
  // (0,0,1) and Up (0,0,2), dot/da/ua = 2/1/2 = 1, which is above 0.999999, so it throws.
  if(!double.IsFinite(da)||!double.IsFinite(ua)||da<1e-12||ua<1e-12||Math.Abs(dot/da/ua)>0.999999)throw new InvalidDataException("Saved camera orientation is invalid. Save the viewport again.");
  // Requires entry 0 below entry 1, entry 2 below entry 3, entry 4 positive and entry 5 above
  // entry 4.
  if(Frustum[0]>=Frustum[1]||Frustum[2]>=Frustum[3]||Frustum[4]<=0||Frustum[5]<=Frustum[4])throw new InvalidDataException("Saved camera clipping bounds are invalid. Save the viewport again.");
  // Width and height must each be from 64 to 2048 inclusive, and the display mode must not be the
  // empty Guid.
  if(Width<64||Width>2048||Height<64||Height>2048||DisplayMode==Guid.Empty)throw new InvalidDataException("Use a saved display mode and image dimensions between 64 and 2048 pixels.");
 }
 internal static bool Vector(double[]? v)=>v is {Length: 3} && v.All(double.IsFinite);
}
