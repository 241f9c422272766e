/*
 * Runs a WinForms installer that unpacks an embedded zip payload into a target folder and hands
 * the checks and registration steps to WindowsInstall. InstallerWindow builds the fixed 800×600
 * frame: a sidebar with three step labels, a header, a body panel and two footer buttons. Setup
 * swaps the body content for each phase (welcome, installing, completed, error). The install
 * itself runs on a worker thread and sends progress back through Report. While the shared Busy
 * flag is set, the window cannot be closed. Main also offers a console-free `--extract-to` mode
 * that only unpacks the payload.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;

class InstallerWindow : Form {
 internal static readonly Color Ink=Color.FromArgb(25,31,49), Muted=Color.FromArgb(102,111,130), Accent=Color.FromArgb(104,72,224);
 internal readonly Panel Body; internal readonly Button Primary, Secondary;
 internal readonly Label Heading, Subtitle, Footer;
 /// <summary>
 /// Always three labels, so the names passed to the constructor need at least three entries or
 /// SetStep throws an index error.
 /// </summary>
 readonly Label[] steps;
 readonly string[] names;
 internal bool PreviewOnly {get;set;}
 /// <summary>
 /// While true, Cancel does nothing and the FormClosing handler cancels every close attempt,
 /// including the title-bar button.
 /// </summary>
 internal bool Busy;
 internal InstallerWindow(string title,string[] stepNames){
  Body=new Panel{BackColor=Color.White}; Primary=new Button(); Secondary=new Button();
  Heading=new Label(); Subtitle=new Label(); Footer=new Label();
  steps=new Label[3];
  names=stepNames;
  Text=title; ClientSize=new Size(800,600);
  AutoScaleDimensions=new SizeF(96,96); AutoScaleMode=AutoScaleMode.Dpi;
  Font=new Font("Segoe UI",10); BackColor=Color.White;
  StartPosition=FormStartPosition.CenterScreen; FormBorderStyle=FormBorderStyle.FixedDialog;
  MaximizeBox=false; MinimizeBox=true; DoubleBuffered=true;
  // If icon extraction fails, the form keeps its default icon.
  try{Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);}catch{}
  var sidebar=new Panel{Bounds=new Rectangle(0,0,216,600),BackColor=Color.FromArgb(24,26,43)}; Controls.Add(sidebar);
  var logo=new PictureBox{Bounds=new Rectangle(26,28,52,52),SizeMode=PictureBoxSizeMode.Zoom};
  // A missing resource throws from the constructor, so the window never opens.
  using(var stream=typeof(InstallerWindow).Assembly.GetManifestResourceStream("brand-icon.png")){
   if(stream==null)throw new InvalidOperationException("EditPilot brand icon is missing.");
   // The image is copied into a new Bitmap because an image from Image.FromStream needs its stream
   // kept open; the copy can outlive the disposed stream.
   using(var image=Image.FromStream(stream))logo.Image=new Bitmap(image);
  }
  // Disposes the copied bitmap owned by the logo.
  FormClosed+=(s,e)=>logo.Image.Dispose();
  sidebar.Controls.Add(logo);
  sidebar.Controls.Add(new Label{Text="EditPilot",Bounds=new Rectangle(28,91,170,35),Font=new Font("Segoe UI",23,FontStyle.Bold),ForeColor=Color.White});
  sidebar.Controls.Add(new Label{Text="Dựng video trong\nChatGPT Desktop",Bounds=new Rectangle(30,140,165,56),ForeColor=Color.FromArgb(185,190,212),Font=new Font("Segoe UI",10),AutoSize=false});
  // Step labels sit 48 px apart, at y = 251, 299 and 347.
  for(int i=0;i<3;i++){steps[i]=new Label{Bounds=new Rectangle(28,251+48*i,180,36),Padding=new Padding(0,7,0,0),Font=new Font("Segoe UI",10)};sidebar.Controls.Add(steps[i]);}
  sidebar.Controls.Add(new Label{Text="PLUGIN CHO CHATGPT\n"+WindowsInstall.Version,Bounds=new Rectangle(30,525,180,52),ForeColor=Color.FromArgb(141,148,175),Font=new Font("Segoe UI",8)});
  Heading.SetBounds(252,40,512,72); Heading.Font=new Font("Segoe UI",22,FontStyle.Bold); Heading.ForeColor=Ink;
  Subtitle.SetBounds(254,119,506,54); Subtitle.ForeColor=Muted; Subtitle.Font=new Font("Segoe UI",10);
  Body.SetBounds(254,192,506,250);
  Heading.UseCompatibleTextRendering=false; Subtitle.UseCompatibleTextRendering=false;
  // Any change to header text or font re-runs LayoutHeader, so the body moves down when the
  // heading wraps onto more lines.
  Heading.TextChanged+=(s,e)=>LayoutHeader();
  Subtitle.TextChanged+=(s,e)=>LayoutHeader();
  Heading.FontChanged+=(s,e)=>LayoutHeader();
  Subtitle.FontChanged+=(s,e)=>LayoutHeader();
  Shown+=(s,e)=>LayoutHeader();
  SizeChanged+=(s,e)=>LayoutHeader();
  Controls.Add(Heading);Controls.Add(Subtitle);Controls.Add(Body);
  var footerLine=new Panel{Bounds=new Rectangle(216,525,584,1),BackColor=Color.FromArgb(232,235,241)}; Controls.Add(footerLine);
  Footer.SetBounds(254,538,210,42); Footer.ForeColor=Muted; Footer.Font=new Font("Segoe UI",8); Controls.Add(Footer);
  StyleButton(Secondary,false); Secondary.SetBounds(478,544,112,36);
  StyleButton(Primary,true); Primary.SetBounds(604,544,156,36);
  Controls.Add(Secondary); Controls.Add(Primary);
  AcceptButton=Primary; CancelButton=Secondary; Secondary.Text="Hủy"; Secondary.Click+=(s,e)=>{if(!Busy)Close();};
  FormClosing+=(s,e)=>{if(Busy)e.Cancel=true;};
  SetStep(0);
 }
 /// <summary>
 /// Scales an 800-wide design coordinate to the current client width, e.g. at a width of 1000,
 /// Units(192) = 240; at 800 it returns the value unchanged.
 /// </summary>
 internal int Units(int value){return (int)Math.Round(value*ClientSize.Width/800.0);}
 internal Rectangle Box(int x,int y,int width,int height){return new Rectangle(Units(x),Units(y),Units(width),Units(height));}
 internal void LayoutHeader(){
  // Skips the layout until both labels have a width, because measuring against a zero width would
  // give meaningless heights.
  if(Heading.Width<=0||Subtitle.Width<=0)return;
  var flags=TextFormatFlags.NoPrefix|TextFormatFlags.WordBreak;
  // Measures the wrapped height at the label's current width with no height limit, plus a small
  // margin.
  Heading.Height=TextRenderer.MeasureText(Heading.Text,Heading.Font,new Size(Heading.Width,int.MaxValue),flags).Height+Units(8);
  Subtitle.Top=Heading.Bottom+Units(16);
  Subtitle.Height=TextRenderer.MeasureText(Subtitle.Text,Subtitle.Font,new Size(Subtitle.Width,int.MaxValue),flags).Height+Units(4);
  // The body never starts above design y 192 and sits 28 units below the subtitle, e.g. a subtitle
  // bottom of 200 gives a top of 228.
  Body.Top=Math.Max(Units(192),Subtitle.Bottom+Units(28));
  // The body ends at design y 501, above the footer line; the height is clamped at 0 if the header
  // pushes the top past that.
  Body.Height=Math.Max(0,Units(501)-Body.Top);
 }
 static void StyleButton(Button b,bool primary){
  b.FlatStyle=FlatStyle.Flat; b.FlatAppearance.BorderSize=primary?0:1; b.FlatAppearance.BorderColor=Color.FromArgb(214,219,229);
  b.BackColor=primary?Accent:Color.White; b.ForeColor=primary?Color.White:Ink; b.Font=new Font("Segoe UI",10,FontStyle.Bold); b.Cursor=Cursors.Hand; b.UseVisualStyleBackColor=false;
 }
 /// <summary>
 /// Earlier steps get a check mark, the current step is bold, and later steps are greyed. For
 /// example, SetStep(1) shows "✓    Chuẩn bị", a bold "02    Cài đặt" and a grey "03    Hoàn tất".
 /// </summary>
 internal void SetStep(int current){
  for(int x=0;x<steps.Length;x++){
   steps[x].Text=(x<current?"✓":(x+1).ToString("00"))+"    "+names[x];
   steps[x].ForeColor=x<=current?Color.White:Color.FromArgb(133,141,169);
   steps[x].Font=new Font("Segoe UI",10,x==current?FontStyle.Bold:FontStyle.Regular);
  }
 }
 /// <summary>
 /// Positions are in body-panel coordinates scaled through Box. Strong text is 11 pt bold in Ink;
 /// other text is 9 pt in Muted.
 /// </summary>
 internal Label AddText(string text,int top,int height,bool strong){
  var l=new Label{Text=text,Bounds=Box(0,top,506,height),ForeColor=strong?Ink:Muted,Font=new Font("Segoe UI",strong?11:9,strong?FontStyle.Bold:FontStyle.Regular)};
  Body.Controls.Add(l); return l;
 }
 internal void AddDetail(string title,string detail,int top){
  AddText("✓  "+title,top,26,true);
  // The detail line sits 29 units below its title and is indented 23 units to line up past the
  // check mark.
  var d=AddText(detail,top+29,36,false); d.Left=Units(23); d.Width=Units(480);
 }
 /// <summary>
 /// Removes and disposes the first child repeatedly until the panel is empty, so old controls do
 /// not pile up between phases.
 /// </summary>
 internal void ClearBody(){while(Body.Controls.Count>0){var c=Body.Controls[0];Body.Controls.Remove(c);c.Dispose();}}
 internal void ShowError(string title,string message,string logPath){
  ClearBody(); Heading.Text=title; Subtitle.Text=message;
  AddText("Bạn có thể thử lại sau khi xử lý vấn đề.",6,44,true);
  AddText("Thông tin chi tiết đã được lưu trong nhật ký cài đặt.",56,42,false);
  var link=new LinkLabel{Text="Xem nhật ký",Bounds=Box(0,112,300,28),LinkColor=Accent};
  // Opens the log through the shell; any failure to launch is ignored.
  link.LinkClicked+=(s,e)=>{try{Process.Start(new ProcessStartInfo(logPath){UseShellExecute=true});}catch{}};
  Body.Controls.Add(link);
  Primary.Enabled=true; Secondary.Enabled=true; Secondary.Text="Đóng"; Footer.Text="Chưa hoàn tất";
 }
}

class Setup : InstallerWindow {
 readonly string target;
 /// <summary>
 /// Once complete is set, the primary button closes the window instead of installing again.
 /// </summary>
 ProgressBar progress; Label progressText; string logPath; bool complete;
 internal Setup(string installTarget) : base("Cài đặt EditPilot",new[]{"Chuẩn bị","Cài đặt","Hoàn tất"}) {
  target=installTarget;
  Heading.Text="Cài EditPilot vào\nChatGPT";
  Subtitle.Text="Phân tích DNA kênh, dựng video và sửa theo góp ý —\nngay trong cuộc hội thoại của bạn.";
  AddDetail("Một plugin, ba kỹ năng","Phân tích DNA · dựng video · điều phối EditPilot.",0);
  AddDetail("Tự động kết nối","Bộ cài thêm nguồn, cài plugin và kiểm tra kết quả.",74);
  AddText("VỊ TRÍ CÀI ĐẶT",158,22,false);
  var path=AddText(target,184,38,false); path.AutoEllipsis=true;
  Footer.Text="Chỉ cài cho tài khoản Windows này.\nGiữ nguyên video và bộ nhớ góp ý.";
  // The button label depends only on whether the target folder already exists.
  Primary.Text=Directory.Exists(target)?"Cập nhật":"Cài đặt";
  // After a failure, complete stays false, so clicking "Thử lại" runs Install again from the
  // start.
  Primary.Click+=async delegate{
   if(PreviewOnly){Close();return;}
   if(complete){Close();return;}
   await Install();
  };
 }
 /// <summary>
 /// Locks the UI first, creates the log on the UI thread, then runs RunInstall on the thread pool.
 /// Its outcome sets the process exit code: 0 on success, 1 on any exception.
 /// </summary>
 async System.Threading.Tasks.Task Install(){
  Busy=true; Primary.Enabled=false; Secondary.Enabled=false;
  ShowInstalling();
  try{
   logPath=WindowsInstall.NewLog("setup");
   await System.Threading.Tasks.Task.Run(()=>RunInstall());
   ShowCompleted();
   Environment.ExitCode=0;
  }catch(Exception ex){
   Environment.ExitCode=1;
   // Covers the case where NewLog itself threw, so the error view still has a log file to link to.
   if(logPath==null)logPath=Path.GetTempFileName();
   try{WindowsInstall.Log(logPath,ex.ToString());}catch{}
   ShowError("Chưa thể hoàn tất",FriendlyError(ex.Message),logPath); Primary.Text="Thử lại";
  }finally{Busy=false;Primary.Enabled=true;Secondary.Enabled=true;}
 }
 internal void ShowInstalling(){
  Primary.Text="Đang cài…"; Primary.Enabled=false; Secondary.Enabled=false;
  ClearBody(); SetStep(1);
  Heading.Text="Đang cài EditPilot";
  Subtitle.Text="Bộ cài đang chuẩn bị plugin cho ChatGPT Desktop.\nQuá trình này có thể mất vài phút.";
  // Stores the progress label and bar that Report updates, so ShowInstalling must run before
  // RunInstall.
  progressText=AddText("Kiểm tra điều kiện cài đặt…",10,48,true);
  progress=new ProgressBar{Bounds=Box(0,73,506,12),Maximum=100};
  Body.Controls.Add(progress); AddText("Chuẩn bị → giải nén → kiểm tra → kết nối ChatGPT",107,50,false);
  Footer.Text="Vui lòng giữ cửa sổ này mở.";
 }
 internal void ShowCompleted(){
  complete=true; SetStep(2); ClearBody();
  Heading.Text="EditPilot đã sẵn sàng"; Subtitle.Text="Plugin đã được cài và bật.\nMở lại ChatGPT Desktop để bắt đầu sử dụng.";
  AddDetail("Mở một cuộc hội thoại mới","Chọn EditPilot trong ChatGPT Desktop.",4);
  AddDetail("Bắt đầu bằng video của bạn","Gửi đường dẫn video và yêu cầu EditPilot dựng thử.",82);
  AddText("Ví dụ: “Dùng EditPilot kiểm tra kết nối, rồi giúp tôi\ndựng video từ đường dẫn này…”",173,64,false);
  Primary.Text="Hoàn tất"; Secondary.Visible=false; Footer.Text="Đã cài đặt thành công.\nKhông cần mở ứng dụng riêng.";
 }
 /// <summary>
 /// Matches substrings of the exception message; a message containing "đóng" is shown as-is, and
 /// anything unmatched gets a generic text.
 /// </summary>
 static string FriendlyError(string message){
  if(message.Contains("Codex CLI"))return "Thiếu công cụ kết nối ChatGPT trên máy.\nXem nhật ký để biết thành phần cần bổ sung.";
  if(message.Contains("Python/ASR"))return "Thành phần phân tích video chưa sẵn sàng.\nXem nhật ký để biết thành phần cần bổ sung.";
  if(message.Contains("đóng"))return message;
  return "Một bước cài đặt chưa thành công.\nXem nhật ký để biết chi tiết trước khi thử lại.";
 }
 void Report(string message,int percent){
  // Called from the worker thread; Invoke blocks until the UI thread has applied the update.
  if(InvokeRequired){Invoke(new Action<string,int>(Report),message,percent);return;}
  progressText.Text=message; progress.Value=Math.Max(0,Math.Min(100,percent));
  // From 70 on, the bar switches to marquee, so the steps reported at 70, 78 and 96 appear as
  // indeterminate progress.
  progress.Style=percent>=70?ProgressBarStyle.Marquee:ProgressBarStyle.Continuous;
 }
 /// <summary>
 /// Steps run strictly in this order. Any exception stops the remaining steps and reaches the catch
 /// in Install, which shows the error view.
 /// </summary>
 void RunInstall(){
  WindowsInstall.ValidateRoot(target,target);
  WindowsInstall.FindCli();
  WindowsInstall.CloseLegacy(target);
  WindowsInstall.Log(logPath,"Prerequisites checked; extracting plugin files.");
  Extract(target,Report);
  WindowsInstall.WriteMarker(target);
  Report("Kiểm tra thành phần xử lý video…",70);
  WindowsInstall.CheckRuntime(target);
  WindowsInstall.Log(logPath,"Local video runtime ready.");
  Report("Kết nối và cài plugin vào ChatGPT…",78);
  Register(target);
  WindowsInstall.Log(logPath,"Plugin installed/enabled read-back verified.");
  Report("Hoàn tất đăng ký với Windows…",96);
  WindowsInstall.RemoveLegacy(target);
  WindowsInstall.RegisterWindows(target,WindowsInstall.RegistryPath);
  WindowsInstall.Log(logPath,"Windows uninstall entry registered. Setup complete.");
 }
 internal static void Register(string target){WindowsInstall.Register(target);}
 internal static void Extract(string target,Action<string,int> report){
  WindowsInstall.ValidateRoot(target,target); Directory.CreateDirectory(target);
  // The trailing separator keeps the prefix check from accepting a sibling folder, e.g. base
  // "C:\App\" rejects "C:\App2\x".
  string fullBase=Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
  using(var stream=typeof(Setup).Assembly.GetManifestResourceStream("payload.zip")){
   using(var archive=new ZipArchive(stream,ZipArchiveMode.Read)){
    // Sums the uncompressed sizes so progress follows bytes rather than entry count.
    long total=0,done=0; int index=0; foreach(var e in archive.Entries)total+=e.Length;
    foreach(var item in archive.Entries){
     string output=Path.GetFullPath(Path.Combine(fullBase,item.FullName));
     // Rejects entries that resolve outside the base, such as "../x".
     if(!output.StartsWith(fullBase,StringComparison.OrdinalIgnoreCase))throw new Exception("Invalid archive path");
     string parent=Path.GetDirectoryName(output);
     // Walks from the parent directory up through folders below the base and refuses to write
     // through any existing reparse point, such as a junction or symlink.
     for(string p=parent;p!=null&&p.StartsWith(fullBase,StringComparison.OrdinalIgnoreCase);p=Path.GetDirectoryName(p))
      if(Directory.Exists(p)&&(File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0)throw new Exception("Archive destination must not contain links");
     // Entries whose names end in a slash are directory records; everything else is a file.
     if(item.FullName.EndsWith("/")||item.FullName.EndsWith("\\"))Directory.CreateDirectory(output);else{
      Directory.CreateDirectory(parent);
      // An existing file is overwritten by File.Create unless it is a reparse point, which aborts
      // extraction.
      if(File.Exists(output)&&(File.GetAttributes(output)&FileAttributes.ReparsePoint)!=0)throw new Exception("Archive destination must not be a link");
      using(var input=item.Open())using(var file=File.Create(output))input.CopyTo(file);
     }
     done+=item.Length;
     // Reports every 100 entries and at the last one, mapping bytes to 8–65 %, e.g. half the bytes
     // gives 8 + 28 = 36. Math.Max(1, total) avoids dividing by zero when the payload is empty.
     if(++index%100==0||index==archive.Entries.Count)report("Đang cài các thành phần của plugin…",8+(int)(57*done/Math.Max(1,total)));
    }
   }
  }
 }
 /// <summary>
 /// With exactly two arguments, `--extract-to` and a path, Main only extracts and writes any error
 /// to stderr with exit code 1. Otherwise it opens the wizard for WindowsInstall.DefaultRoot.
 /// </summary>
 [STAThread] static void Main(string[] args){
  if(args.Length==2&&args[0]=="--extract-to"){
   // The empty delegate discards progress reports, since there is no window to show them.
   try{Extract(Path.GetFullPath(args[1]),delegate{});}
   catch(Exception ex){Console.Error.WriteLine(ex.Message);Environment.ExitCode=1;}
  } else {
   Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
   Application.Run(new Setup(WindowsInstall.DefaultRoot));
  }
 }
}
