/*
 * Grants one account scope the right to send live orders by holding an exclusively opened lease
 * file and consulting an exclusion-and-entitlement callback, all under one lock. Every grant,
 * toggle, revoke or dispose increments the epoch, so a caller that read Epoch earlier is refused
 * in Invoke if anything changed since. Sending needs AuthorizeExplicit, then
 * SetControlledLiveExplicit(true).
 */
using System;
using System.IO;
using System.Threading.Tasks;
namespace Lynx.TradingV2 {
public sealed class A02ExecutionAuthority:IDisposable {
 readonly object gate;readonly A02Scope scope;readonly Func<bool> exclusionAndEntitlement;
 readonly string leaseDirectory;FileStream lease;
 bool authorized,controlledLive,disposed;long epoch;
 public A02ExecutionAuthority(A02Scope original,string directory,Func<bool> confirmedExclusionAndEntitlement,object synchronization=null)
  {scope=original;leaseDirectory=directory;exclusionAndEntitlement=confirmedExclusionAndEntitlement??(()=>false);gate=synchronization??new object();}
 public static string LeasePath(string directory,A02Scope scope)=>Path.Combine(Path.GetFullPath(directory),scope.AccountNamespace+".execution-writer");
 public long Epoch{get{lock(gate)return epoch;}}
 public bool ControlledLive{get{lock(gate)return controlledLive&&Eligible();}}
 public bool Current{get{lock(gate)return Eligible();}}
 bool Eligible()=>!disposed&&authorized&&lease!=null&&exclusionAndEntitlement();
 public bool Matches(A02Scope original)=>original!=null&&original.AccountNamespace==scope.AccountNamespace;
 public bool AuthorizeExplicit() { lock(gate){
   // Fail closed until the lease is opened.
   authorized=false;controlledLive=false;epoch++;
   if(disposed||!exclusionAndEntitlement())return false;
   try { if(lease==null){Directory.CreateDirectory(leaseDirectory);
    // FileShare.None opens the file exclusively, and the stream stays open across later
    // authorizations until Dispose; an IOException returns false with authorized still false.
    lease=new FileStream(LeasePath(leaseDirectory,scope),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}
   } catch(IOException){return false;}
   // The callback is read again after the open, so a change during the open leaves authorization
   // off.
   return authorized=exclusionAndEntitlement();}}
  // Disabling succeeds immediately;
  // enabling is false unless the exact reviewed condition is true.
  public bool SetControlledLiveExplicit(bool enabled){lock(gate){epoch++;
    controlledLive=enabled&&Eligible();return !enabled||controlledLive;}}
 internal bool CanSend(A02Scope original){lock(gate)return Matches(original)&&controlledLive&&Eligible();}
 public void Revoke(){lock(gate){authorized=false;controlledLive=false;epoch++;}}
 internal Task<A02Receipt> Invoke(long expectedEpoch,Func<Task<A02Receipt>> effect){lock(gate){
   // Exclusion and entitlement are re-read at every issue.
   if(expectedEpoch!=epoch||!Eligible())throw new InvalidOperationException("Account execution authority revoked/unavailable");return effect();}}
 public void Dispose(){lock(gate){if(disposed)return;authorized=false;controlledLive=false;disposed=true;epoch++;
  lease?.Dispose();lease=null;}}
}
}
