/*
 * Recognises a second tap on the same chart binding and row that lands within .32 of the monotonic
 * clock and 18 units of the first tap. A match returns true once and clears the stored tap, so the
 * next tap starts a new pair.
 */
namespace Lynx.TradingV2 {
public sealed class A02DepthGesture {
 double time=double.NegativeInfinity;string binding;decimal row;float x,y;
 public void Reset(){time=double.NegativeInfinity;binding=null;}
 public bool Click(string originalChartBinding,decimal exactVisibleRow,float pointerX,float pointerY,double monotonic,bool eligible){
  if(!eligible||string.IsNullOrEmpty(originalChartBinding)||exactVisibleRow<=0m||!CapturedRequest.Finite(monotonic))
  {Reset();return false;}double dx=pointerX-x,dy=pointerY-y,dt=monotonic-time;
  // Distance is compared squared against 324, which is 18 squared: a tap 10 right and 15 down
  // gives 325 and fails.
  bool ok=binding==originalChartBinding&&row==exactVisibleRow&&dt>=0&&dt<=.32&&(dx*dx+dy*dy)<=324;
  // A triple tap never accidentally creates two orders.
  binding=originalChartBinding;row=exactVisibleRow;x=pointerX;y=pointerY;time=monotonic;
  if(ok)Reset();return ok;}
}}
