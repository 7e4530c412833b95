/*
 * Runs two transparent, topmost pet windows and a control window. A 32 ms timer drives `Step`,
 * which moves each pet along its queue of `Hop` targets, picks poses and paints sprite frames.
 * Idle pets get new routes from `Plan`. Now and then a pet presses a playground button or types
 * into the pad. Tab gestures come in through `AnimateTab` and are moved onto the control window's
 * dispatcher, and their outcome is reported through a `TaskCompletionSource`. `Main` can instead
 * act as the browser add-on host, or run a self-test that checks the same pieces without showing
 * the app.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace SystemsDesktopPets {
internal class Run {
 /// <summary>
 /// Pet window size in device-independent units. `Place`, `Add` and `Plan` clamp top-left corners
 /// to the work area minus this size, so a whole pet window stays on screen.
 /// </summary>
 const double W=166, H=177;
 readonly Random random=new Random();readonly Stopwatch clock=Stopwatch.StartNew();readonly List<Pet> pets=new List<Pet>();Window control;CheckBox roam,play,typing,hide,allowCalc;TextBox pad;Button lamp,chest,ball,calculator;Border chestPane;TextBlock status;DispatcherTimer timer;
 /// <summary>
 /// `tabTask` is the pending tab gesture, and only one may be unfinished at a time. `lastTabPet` is
 /// reused for `carry` requests, so the same pet keeps carrying a tab.
 /// </summary>
 TabBridge tabBridge;TaskCompletionSource<bool> tabTask;Pet lastTabPet;
 /// <summary>
 /// `last` is the previous tick time used to compute `dt`. `afterPlay` and `afterType` are the next
 /// times mischief is tried. `nextCalc` is the earliest time a pet may press Calculator again.
 /// </summary>
 double last,afterPlay,afterType,nextCalc;bool lampOn;int toyCount;
 static SolidColorBrush Brush(string color){return new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));}
 static TextBlock Text(string value,double size){return new TextBlock{Text=value,FontSize=size,TextWrapping=TextWrapping.Wrap,Foreground=Brush("#dcecf3"),Margin=new Thickness(0,3,0,3)};}
 static Button Button(string value,Action action){var b=new Button{Content=value,Padding=new Thickness(10,5,10,5),Margin=new Thickness(0,3,7,3),Background=Brush("#24394d"),Foreground=Brush("#eff8ff"),BorderBrush=Brush("#4d6981")};b.Click+=delegate{action();};return b;}
 static CheckBox Check(string value,bool active){return new CheckBox{Content=value,IsChecked=active,Foreground=Brush("#dcecf3"),Margin=new Thickness(0,4,0,4)};}
 static Rect Area(){return SystemParameters.WorkArea;}
 /// <summary>
 /// The inner `Math.Max(lo,hi)` handles a work area narrower than the pet. With lo=0 and hi=-20,
 /// any v gives 0, so the window pins to the left or top edge instead of going negative.
 /// </summary>
 static double Clamp(double v,double lo,double hi){return Math.Max(lo,Math.Min(Math.Max(lo,hi),v));}
 void Place(Pet p,double x,double y){var a=Area();p.Window.Left=Clamp(x,a.Left,a.Right-W);p.Window.Top=Clamp(y,a.Top,a.Bottom-H);}
 void BuildControl(){
  control=new Window{Title="SYSTEMS Desktop Pets",Width=545,Height=590,MinWidth=430,MinHeight=465,Background=Brush("#101c2a"),WindowStartupLocation=WindowStartupLocation.CenterScreen};
  var panel=new StackPanel{Margin=new Thickness(19)};control.Content=new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
  var title=Text("SYSTEMS  /  DESKTOP PETS",21);title.FontWeight=FontWeights.Bold;panel.Children.Add(title);panel.Children.Add(Text("Terminal and Slinky wander the desktop and perch on open windows. Pick them up with the mouse, or click for a reaction.",13));
  roam=Check("Roam across desktop and application windows",true);play=Check("Let pets play with the icons below",true);typing=Check("Let pets add letters in this typing pad",false);hide=Check("Hide desktop pets",false);panel.Children.Add(roam);panel.Children.Add(play);panel.Children.Add(typing);
  allowCalc=Check("Let pets open Calculator from this playground",false);panel.Children.Add(allowCalc);panel.Children.Add(hide);panel.Children.Add(Text("Browser tab play connects automatically after the included add-on is loaded once.",12));
  panel.Children.Add(Button("Open browser add-on folder",delegate{string folder=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Browser Tab Mischief");if(Directory.Exists(folder))Process.Start(new ProcessStartInfo(folder){UseShellExecute=true});}));
  // Hiding only hides the windows; `Step` also returns early while the box is checked, so routes
  // and timers freeze.
  hide.Checked+=delegate{foreach(var p in pets)p.Window.Hide();};hide.Unchecked+=delegate{foreach(var p in pets)p.Window.Show();};
  panel.Children.Add(Text("PLAYGROUND",12));var row=new WrapPanel();panel.Children.Add(row);
  lamp=Button("✦ Lamp",delegate{lampOn=!lampOn;control.Background=Brush(lampOn?"#233347":"#101c2a");status.Text=lampOn?"The den lamp is glowing.":"Lamp off.";});
  chest=Button("▣ Toy chest",delegate{chestPane.Visibility=chestPane.Visibility==Visibility.Visible?Visibility.Collapsed:Visibility.Visible;status.Text="The toy chest clicked.";});
  // Each click shifts the ball 0, 4 or 8 px to the right in turn, and 4 px up.
  ball=Button("● Ball",delegate{toyCount++;ball.RenderTransform=new TranslateTransform(toyCount%3*4,-4);status.Text="The ball rolled!";});
  row.Children.Add(lamp);row.Children.Add(chest);row.Children.Add(ball);
  chestPane=new Border{Background=Brush("#25354a"),Padding=new Thickness(8),Child=Text("Inside: a squeaky star, a rope tug, and suspiciously many treats.",12),Visibility=Visibility.Collapsed};panel.Children.Add(chestPane);
  status=Text("The pets are ready to roam.",12);panel.Children.Add(status);
  pad=new TextBox{AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,MinHeight=72,MaxHeight=115,FontSize=16,Padding=new Thickness(8),MaxLength=4000,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Background=Brush("#0b1420"),Foreground=Brush("#e7f4fa")};
  panel.Children.Add(Text("Typing playground · random letters stay in this box",12));panel.Children.Add(pad);
  panel.Children.Add(Text("Open an app yourself",12));var apps=new WrapPanel();panel.Children.Add(apps);
  apps.Children.Add(Button("Open Notepad",delegate{OpenApproved("notepad.exe");}));
  calculator=Button("Open Calculator",delegate{OpenApproved("calc.exe");});apps.Children.Add(calculator);
  panel.Children.Add(Text("Closing this window stops both pets. Playground clicks stay here. Eligible inactive tabs can move. Tab closing requires separate permission.",12));
 }
 /// <summary>
 /// Completing a pending gesture with false releases any caller still awaiting it once the bridge
 /// is gone.
 /// </summary>
 void StopTabBridge(){if(tabBridge!=null){tabBridge.Dispose();tabBridge=null;}if(tabTask!=null)tabTask.TrySetResult(false);}
 /// <summary>
 /// `kind` is "carry", "close" or anything else. A carry succeeds as soon as the walk is queued.
 /// The other kinds succeed only if the pet arrives, holds the press pose for 650 ms and nothing
 /// cancels it within the 4.2 s expiry.
 /// </summary>
 Task<bool> AnimateTab(string kind,int x,int y){
  var result=new TaskCompletionSource<bool>();
  control.Dispatcher.BeginInvoke(new Action(delegate{
   // Refuses when the bridge is stopped, the pets are hidden, or an earlier gesture is still
   // unresolved.
   if(tabBridge==null||hide.IsChecked==true||tabTask!=null&&!tabTask.Task.IsCompleted){result.TrySetResult(false);return;}
   // A carry prefers the previous tab pet. Otherwise, or if that pet is busy or held, the first
   // pet that is neither held nor waiting on an arrival action is used.
   Pet pet=kind=="carry"?lastTabPet:null;if(pet==null||pet.Held||pet.OnArrival!=null)pet=pets.Find(delegate(Pet p){return !p.Held&&p.OnArrival==null;});if(pet==null){result.TrySetResult(false);return;}
   // `captured` lets later callbacks detect that the bridge was stopped or replaced while the pet
   // was moving.
   TabBridge captured=tabBridge;tabTask=result;lastTabPet=pet;pet.Route.Clear();pet.Target=null;pet.TabGesture=true;
   // The pet window is offset from the requested point by fixed amounts.
   Add(pet,x-127.82,y-102.66,kind=="carry"?"walk":"hop");
   if(kind=="carry"){pet.OnArrival=delegate{pet.TabGesture=false;Say(pet,"Tab delivered.");};result.TrySetResult(true);return;}
   Say(pet,kind=="close"?"Time to boop the close button.":"I am taking this tab for a walk.");
   // `TrySetResult` returns true only for the first completion, so the expiry cleans up the pet
   // only when it wins the race against the arrival.
   var expiry=new DispatcherTimer{Interval=TimeSpan.FromSeconds(4.2)};expiry.Tick+=delegate{expiry.Stop();if(result.TrySetResult(false)){pet.TabGesture=false;pet.OnArrival=null;}};expiry.Start();
   pet.OnArrival=delegate{
    if(tabBridge!=captured||pet.Held||hide.IsChecked==true){expiry.Stop();pet.TabGesture=false;result.TrySetResult(false);return;}
    // Resets the horizontal flip from walking and pushes `Next` out so idle behaviour doesn't
    // interrupt the press.
    pet.Art.RenderTransform=new ScaleTransform(1,1);Pose(pet,"press");pet.Next=clock.Elapsed.TotalSeconds+1.8;
    // Success requires that, 650 ms later, the bridge is unchanged, the pet is not held, still
    // shows "press" and is not hidden. Grabbing the pet changes its pose to "held" and fails the
    // gesture.
    var paw=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(650)};paw.Tick+=delegate{paw.Stop();expiry.Stop();pet.TabGesture=false;result.TrySetResult(tabBridge==captured&&!pet.Held&&pet.Pose=="press"&&hide.IsChecked!=true);};paw.Start();};
  }));return result.Task;}
 /// <summary>
 /// Only the two listed executables run, always from the system directory. A start failure is shown
 /// in the status line rather than thrown.
 /// </summary>
 void OpenApproved(string exe){ if(exe!="notepad.exe"&&exe!="calc.exe")return; try{Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory,exe)){UseShellExecute=true});}catch(Exception ex){status.Text="Could not open the app: "+ex.Message;}}
 /// <summary>
 /// Each pet loads its own sprite sheet named from `id`. The window is borderless, transparent,
 /// kept out of the taskbar and not activated when shown.
 /// </summary>
 Pet BuildPet(string name,string id){
  var p=new Pet{Name=name,Sprite=new Sprite(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"pet-"+id+"-frames.png"))};
  p.Window=new Window{Title=name+" · SYSTEMS Pet",Width=W,Height=H,WindowStyle=WindowStyle.None,ResizeMode=ResizeMode.NoResize,AllowsTransparency=true,Background=Brushes.Transparent,ShowInTaskbar=false,ShowActivated=false,Topmost=true,WindowStartupLocation=WindowStartupLocation.Manual};
  // `SourceInitialized` is the first point where the window's native handle exists.
  p.Window.SourceInitialized+=delegate{Native.NoActivate(p.Window);};
  // The top 48-unit row holds the speech bubble and the rest holds the art.
  var grid=new Grid();grid.RowDefinitions.Add(new RowDefinition{Height=new GridLength(48)});grid.RowDefinitions.Add(new RowDefinition());p.Window.Content=grid;
  p.Speech=Text("",11);p.Bubble=new Border{Child=p.Speech,Background=Brush("#122533"),BorderBrush=Brush(id=="terminal"?"#60becf":"#cda3e6"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(9),Padding=new Thickness(7,3,7,3),VerticalAlignment=VerticalAlignment.Bottom,Visibility=Visibility.Hidden,IsHitTestVisible=false};grid.Children.Add(p.Bubble);
  // The centre origin lets `ScaleTransform(-1,1)` mirror the pet in place when it faces left.
  p.Art=new Image{Width=127,Height=127,Stretch=Stretch.Uniform,Cursor=Cursors.Hand,RenderTransformOrigin=new Point(.5,.5)};Grid.SetRow(p.Art,1);grid.Children.Add(p.Art);
  // Grabbing a pet drops its route, its target, any pending arrival action and its tab gesture flag,
  // which also abandons an in-flight tab or button gesture.
  p.Art.MouseLeftButtonDown+=delegate(object sender,MouseButtonEventArgs e){var pos=e.GetPosition(p.Window);p.Held=true;p.Moved=false;p.GrabX=pos.X;p.GrabY=pos.Y;p.Route.Clear();p.Target=null;p.OnArrival=null;p.TabGesture=false;Mouse.Capture(p.Art);e.Handled=true;};
  // Movement under 5 px (summed |dx|+|dy|) still counts as a click. A nudge of 3 and 1 px gives 4,
  // which is not yet a drag.
  p.Art.MouseMove+=delegate(object sender,MouseEventArgs e){if(!p.Held)return;var pos=e.GetPosition(p.Window);if(!p.Moved&&Math.Abs(pos.X-p.GrabX)+Math.Abs(pos.Y-p.GrabY)<5)return;p.Moved=true;Place(p,p.Window.Left+pos.X-p.GrabX,p.Window.Top+pos.Y-p.GrabY);Pose(p,"held");};
  // A drag ends with a hop 95 px downward, capped at the bottom of the work area. A click is a
  // pat. Either way, idle behaviour waits 4 s.
  p.Art.MouseLeftButtonUp+=delegate(object sender,MouseButtonEventArgs e){if(!p.Held)return;p.Held=false;Mouse.Capture(null);if(p.Moved){Add(p,p.Window.Left,Math.Min(p.Window.Top+95,Area().Bottom-H),"hop");Say(p,id=="terminal"?"Put me down, damn it.":"Whee! A ride!");}else{Pose(p,"sit");Say(p,id=="terminal"?"One damn head pat. Fine.":"That was a lovely pat!");}p.Next=clock.Elapsed.TotalSeconds+4;e.Handled=true;};
  // Clears `Held` if capture is lost without a button-up, so the pet cannot stay stuck in the held
  // state.
  p.Art.LostMouseCapture+=delegate{p.Held=false;};Paint(p);return p;
 }
 /// <summary>
 /// Only one bubble shows at once. `Step` hides this one 4.5 s later.
 /// </summary>
 void Say(Pet p,string line){foreach(var o in pets)if(o!=p)o.Bubble.Visibility=Visibility.Hidden;p.Speech.Text=p.Name+": "+line;p.Bubble.Visibility=Visibility.Visible;p.SpeechEnd=clock.Elapsed.TotalSeconds+4.5;}
 /// <summary>
 /// `PoseTime` restarts only on a real change, so repeating the same pose doesn't restart its
 /// animation.
 /// </summary>
 void Pose(Pet p,string pose){if(p.Pose!=pose){p.Pose=pose;p.PoseTime=0;}}
 /// <summary>
 /// Rows are poses and each row has six columns. Looping poses wrap with %6: a walk at t=0.8 gives
 /// column 7%6=1. One-shot poses clamp at column 5 and hold their last frame; "climb" loops over
 /// columns 2–5. An unknown pose shows frame (0,0). The combined index skips reassigning an
 /// unchanged frame.
 /// </summary>
 void Paint(Pet p){int y=0,x=0;double t=p.PoseTime;switch(p.Pose){case "walk":x=(int)(t*9)%6;break;case "climb":y=5;x=2+(int)(t*7)%4;break;case "hop":y=4;x=Math.Min(5,(int)(t*8));break;case "sit":y=1;x=Math.Min(5,(int)(t*6));break;case "rest":y=3;x=Math.Min(5,(int)(t*5));break;case "scratch":y=2;x=(int)(t*8)%6;break;case "press":y=6;x=Math.Min(5,(int)(t*5));break;case "held":y=7;x=(int)(t*6)%6;break;}int n=y*6+x;if(n==p.Frame)return;p.Frame=n;p.Art.Source=p.Sprite.Frame(y,x);}
 /// <summary>
 /// Targets are clamped when queued, so `Step` can interpolate without further bounds checks.
 /// </summary>
 void Add(Pet p,double x,double y,string pose){var a=Area();p.Route.Enqueue(new Hop(Clamp(x,a.Left,a.Right-W),Clamp(y,a.Top,a.Bottom-H),pose));}
 /// <summary>
 /// With 72% odds, when perches exist, the pet goes to a random perch rectangle. It stands past its
 /// left or right edge by 18 units, with the window bottom 14 units below the rect's top.
 /// </summary>
 void Plan(Pet p){var area=Area();var perches=Native.Perches(area);double bottom=area.Bottom-H;if(perches.Count>0&&random.NextDouble()<.72){Rect r=perches[random.Next(perches.Count)];bool left=random.Next(2)==0;double x=Clamp(left?r.Left-18:r.Right-W+18,area.Left,area.Right-W);double y=Clamp(r.Top-H+14,area.Top,area.Bottom-H);
 // A nearby perch (within 340 horizontally and 190 vertically) is reached with one hop. Otherwise
 // the pet walks to a spot no higher than 75 above the rect's bottom and no lower than the screen
 // floor, then climbs.
 if(Math.Abs(p.Window.Left-x)<340&&Math.Abs(p.Window.Top-y)<190)Add(p,x,y,"hop");else {Add(p,x,Math.Min(bottom,Math.Max(y,r.Bottom-75)),"walk");Add(p,x,y,"climb");}
 // After arriving, the pet walks along the perch top to a random x within it.
 Add(p,Clamp(r.Left+20+random.NextDouble()*Math.Max(1,r.Width-W-35),area.Left,area.Right-W),y,"walk");return;}
 // Without a perch: drop to the floor, then walk to a random x across the work area.
 Add(p,p.Window.Left,bottom,"hop");Add(p,area.Left+random.NextDouble()*Math.Max(1,area.Width-W),bottom,"walk");}
 /// <summary>
 /// A pet is free for new work only with no hold, no current target, an empty route and no pending
 /// arrival action.
 /// </summary>
 bool Ready(Pet p){return !p.Held&&p.Target==null&&p.Route.Count==0&&p.OnArrival==null;}
 /// <summary>
 /// Button play needs the control window visible, not minimized and active. One random pet is
 /// chosen and must be ready, otherwise this round is skipped.
 /// </summary>
 void PlayWithIcon(double now){if(play.IsChecked!=true||!control.IsVisible||control.WindowState==WindowState.Minimized||!control.IsActive)return;Pet p=pets[random.Next(pets.Count)];if(!Ready(p))return;
 // Calculator is a choice only while allowed and past its cooldown.
 var choices=allowCalc.IsChecked==true&&now>=nextCalc?new[]{lamp,chest,ball,calculator}:new[]{lamp,chest,ball};Button button=choices[random.Next(choices.Length)];
 // Divides the screen point by `Native.Scale` to match the units of `Window.Left`, then subtracts
 // fixed offsets.
 var pointScreen=button.PointToScreen(new Point(button.ActualWidth/2,button.ActualHeight/2));var scale=Native.Scale;Add(p,pointScreen.X/scale-124.5,pointScreen.Y/scale-141.6,"hop");
 // After 620 ms of pressing, every condition is checked again. Calculator also rechecks permission
 // and cooldown and starts a 300 s cooldown. Raising `Click` runs the button's own handler,
 // exactly as a user click would.
 p.OnArrival=delegate{if(play.IsChecked!=true||!control.IsActive)return;Pose(p,"press");p.Next=clock.Elapsed.TotalSeconds+2.4;var contact=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(620)};contact.Tick+=delegate{contact.Stop();if(p.Held||p.Pose!="press"||play.IsChecked!=true||hide.IsChecked==true||!control.IsActive)return;if(button==calculator){if(allowCalc.IsChecked!=true||clock.Elapsed.TotalSeconds<nextCalc)return;nextCalc=clock.Elapsed.TotalSeconds+300;}button.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Button.ClickEvent));Say(p,p.Name=="Terminal"?"Boop. Tactical button press.":"I made it go click!");};contact.Start();};
 }
 /// <summary>
 /// The 3999 limit keeps one insertion within the pad's `MaxLength` of 4000. A lowercase a–z letter
 /// goes in at the caret, and the caret is restored after it because replacing `Text` moves it.
 /// </summary>
 void TypeMischief(){if(typing.IsChecked!=true||!control.IsActive||!pad.IsKeyboardFocused||pad.Text.Length>=3999)return;Pet p=pets[random.Next(pets.Count)];if(p.Held)return;int i=pad.CaretIndex;pad.Text=pad.Text.Insert(i,((char)(97+random.Next(26))).ToString());pad.CaretIndex=i+1;Say(p,p.Name=="Terminal"?"I improved your spelling. Probably.":"A little letter from me!");}
 /// <summary>
 /// `dt` is clamped to 0–0.05 s, so a stalled dispatcher doesn't make pets jump.
 /// </summary>
 void Step(){double now=clock.Elapsed.TotalSeconds;double dt=Math.Min(.05,Math.Max(0,now-last));last=now;if(hide.IsChecked==true)return;
 // Button play is retried every 9–15 s and typing every 7–14 s, even if the attempt does nothing.
 if(now>=afterPlay){afterPlay=now+9+random.Next(7);PlayWithIcon(now);}if(now>=afterType){afterType=now+7+random.Next(8);TypeMischief();}
 foreach(Pet p in pets){p.PoseTime+=dt;if(now>=p.SpeechEnd)p.Bubble.Visibility=Visibility.Hidden;
  if(p.Held){Paint(p);continue;}
  // Duration is distance over speed: 115/s for a climb, 205/s otherwise, at least 0.35 s. A
  // 410-unit walk takes 2 s, but only 1.2 s during a tab gesture. The pet faces the direction of
  // dx.
  if(p.Target==null&&p.Route.Count>0){p.Target=p.Route.Dequeue();p.StartX=p.Window.Left;p.StartY=p.Window.Top;p.Elapsed=0;double dx=p.Target.X-p.StartX,dy=p.Target.Y-p.StartY,d=Math.Sqrt(dx*dx+dy*dy);p.Duration=Math.Max(.35,d/(p.Target.Pose=="climb"?115:205));if(p.TabGesture)p.Duration=Math.Min(1.2,p.Duration);p.Art.RenderTransform=new ScaleTransform(dx<0?-1:1,1);Pose(p,p.Target.Pose);}
  // A hop arcs upward by sin(πf)·33, peaking at 33 units halfway.
  if(p.Target!=null){p.Elapsed+=dt;double f=Math.Min(1,p.Elapsed/p.Duration);double lift=p.Target.Pose=="hop"?Math.Sin(f*Math.PI)*33:0;
   Place(p,p.StartX+(p.Target.X-p.StartX)*f,p.StartY+(p.Target.Y-p.StartY)*f-lift);
   // Arrival fires only when the whole route is done. `OnArrival` is cleared before the call, so
   // the callback may queue new work. Next idle action comes in 2–5 s.
   if(f>=1){p.Target=null;if(p.Route.Count==0){var done=p.OnArrival;p.OnArrival=null;Pose(p,"sit");p.Next=now+2+random.NextDouble()*3;if(done!=null)done();}}}
  else if(now>=p.Next){p.Next=now+4+random.NextDouble()*4;if(roam.IsChecked==true&&random.NextDouble()<.78)Plan(p);else Pose(p,new[]{"sit","scratch","rest"}[random.Next(3)]);}
  Paint(p);
 }
}
 /// <summary>
 /// With `test` set, the method checks components and writes a result file without starting the
 /// application loop. Otherwise it shows the pets and runs the app until the control window closes.
 /// </summary>
 internal void Start(bool test){
  BuildControl();pets.Add(BuildPet("Terminal","terminal"));pets.Add(BuildPet("Slinky","slinky"));
  // The stub bridge accepts only a "move" at (120,80), so ping and that gesture must succeed and
  // an unknown path must fail. The host reply is tested with a 4-byte length prefix followed by
  // UTF-8 JSON, the same framing it reads and writes.
  if(test){using(new TabBridge((kind,x,y)=>Task.FromResult(kind=="move"&&x==120&&y==80))){if(!TabBridge.Request("/ping")||!TabBridge.Request("/gesture?x=120&y=80&kind=move")||TabBridge.Request("/unknown"))throw new Exception("Local tab gesture pipe failed");using(var input=new MemoryStream()){using(var output=new MemoryStream()){byte[] body=Encoding.UTF8.GetBytes("{\"path\":\"/ping\"}");using(var writer=new BinaryWriter(input,Encoding.UTF8,true)){writer.Write(body.Length);writer.Write(body);}input.Position=0;BrowserTabHost.Reply(input,output);output.Position=0;using(var reader=new BinaryReader(output)){if(Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()))!="{\"ok\":true}")throw new Exception("Browser handshake failed");}}}}lamp.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Button.ClickEvent));if(!lampOn||!status.Text.Contains("glowing"))throw new Exception("Playground button failed");
   // Each pet must have 8×6 frames at least 100 px wide, a non-empty route from (80,120), and a
   // real native window handle.
   chest.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Button.ClickEvent));if(chestPane.Visibility!=Visibility.Visible)throw new Exception("Toy chest did not open");if(allowCalc.IsChecked==true||typing.IsChecked==true)throw new Exception("Opt-in defaults are wrong");foreach(Pet p in pets){for(int y=0;y<8;y++)for(int x=0;x<6;x++)if(p.Sprite.Frame(y,x).PixelWidth<100)throw new Exception("Invalid sprite frame");Place(p,80,120);Plan(p);if(p.Route.Count==0)throw new Exception("No desktop route");p.Window.Opacity=0;p.Window.Show();if(new WindowInteropHelper(p.Window).Handle==IntPtr.Zero)throw new Exception("Overlay did not create a native window");p.Window.Close();}File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"desktop-pets-self-test.txt"),"PASS: WPF controls, 96 full-character frames, desktop/window routes, native overlay handles, sandbox actions, opt-in defaults, and private tab gestures and browser handshake.");return;}
  // Pets start along the bottom edge 175 units apart and first act at 2 s and 3.5 s. A tab bridge
  // failure is caught so the pets still run. Closing the control window stops the timer and the
  // bridge and ends the app.
  Application app=new Application{ShutdownMode=ShutdownMode.OnMainWindowClose,MainWindow=control};var a=Area();for(int i=0;i<pets.Count;i++){var p=pets[i];Place(p,a.Left+45+i*175,a.Bottom-H);p.Next=2+i*1.5;p.Window.Show();}try{tabBridge=new TabBridge(AnimateTab);BrowserTabHost.Register();}catch{StopTabBridge();status.Text="Browser add-on connection unavailable. Desktop pets still work.";}afterPlay=5;afterType=8;timer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(32)};timer.Tick+=delegate{Step();};control.Closed+=delegate{timer.Stop();StopTabBridge();};timer.Start();app.Run(control);
 }
 /// <summary>
 /// WPF needs an STA thread. A matching extension origin runs only the browser host, and any other
 /// extension origin exits. The named mutex allows one normal instance, but the self-test skips it.
 /// Self-test errors go to the result file with exit code 1.
 /// </summary>
 [STAThread]
 public static void Main(string[] args){if(args.Length>0&&args[0].StartsWith("chrome-extension://",StringComparison.Ordinal)){string requestedOrigin=args[0].TrimEnd('/');string expectedOrigin=TabExtensionIdentity.Origin.TrimEnd('/');if(requestedOrigin==expectedOrigin)BrowserTabHost.Run();return;}bool test=Array.IndexOf(args,"--self-test")>=0;try{Native.SetProcessDPIAware();using(var once=new System.Threading.Mutex(false,"Local\\SYSTEMS-Desktop-Pets")){if(!test&&!once.WaitOne(0)){MessageBox.Show("Desktop Pets is already open.","SYSTEMS");return;}new Run().Start(test);}}catch(Exception ex){if(test){File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"desktop-pets-self-test.txt"),ex.ToString());Environment.ExitCode=1;}else MessageBox.Show(ex.Message,"SYSTEMS Desktop Pets");}}
}}
