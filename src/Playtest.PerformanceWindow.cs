/*
 * Samples each frame over a window of wall-clock time and writes a CSV named after the tag into
 * evA. It also logs a summary line. Profiler recorders give main-thread time and the wait for
 * present. Busy time is main thread minus that wait, converted from nanoseconds to ms, or -1 when
 * a recorder has no data. Each frame also stores the gen-0 collections since the start, total heap
 * and the active callback's value.
 */
namespace YoungNeji{public static partial class Playtest{private struct NejiWallCandidate{public UnityEngine.Vector3 p,n;public float score;public string name;}
private static System.Collections.IEnumerator WindowA(string tag,float seconds,System.Func<bool>active){
// Capacity 1 with sum-all-samples keeps only the latest frame's total for each marker.
var data=new af();var mainThread=Unity.Profiling.ProfilerRecorder.StartNew(Unity.Profiling.ProfilerCategory.Any,"Main Thread",1,Unity.Profiling.ProfilerRecorderOptions.WrapAroundWhenCapacityReached|Unity.Profiling.ProfilerRecorderOptions.SumAllSamplesInFrame);var present=Unity.Profiling.ProfilerRecorder.StartNew(Unity.Profiling.ProfilerCategory.Any,"Gfx.WaitForPresentOnGfxThread",1,Unity.Profiling.ProfilerRecorderOptions.WrapAroundWhenCapacityReached|Unity.Profiling.ProfilerRecorderOptions.SumAllSamplesInFrame);
data.t=new System.Collections.Generic.List<float>();data.ms=new System.Collections.Generic.List<float>();data.busy=new System.Collections.Generic.List<float>();data.gc=new System.Collections.Generic.List<int>();var heap=new System.Collections.Generic.List<long>();data.act=new System.Collections.Generic.List<bool>();
float begin=UnityEngine.Time.realtimeSinceStartup;int gcBase=System.GC.CollectionCount(0);
// The frame in which the window starts is skipped and not sampled.
yield return null;
while(UnityEngine.Time.realtimeSinceStartup-begin<seconds){
yield return null;
// Example: 12,000,000 ns main thread minus 4,000,000 ns present gives a busy time of 8.000 ms.
// Active is false when there is no callback.
data.t.Add(UnityEngine.Time.realtimeSinceStartup-begin);data.ms.Add(UnityEngine.Time.unscaledDeltaTime*1000);data.busy.Add(mainThread.Valid&&present.Valid&&mainThread.Count>0?(mainThread.LastValue-(present.Count>0?present.LastValue:0))*1e-6f:-1);data.gc.Add(System.GC.CollectionCount(0)-gcBase);heap.Add(System.GC.GetTotalMemory(false));data.act.Add(active!=null&&active());}
// Only heap increases are summed, so drops from collections do not cancel allocation. For heaps of
// 100, 130, 90 and 110 KB the sum is 30+20=50 KB.
mainThread.Dispose();present.Dispose();long q=0;for(int k=1;k<heap.Count;k++){long diff=heap[k]-heap[k-1];if(diff>0)q+=diff;}System.Text.StringBuilder sb=new System.Text.StringBuilder("t,ms,busy,gc0,heapKB,active\n");for(int k=0;k<data.t.Count;k++)sb.Append(data.t[k].ToString("F4")).Append(',').Append(data.ms[k].ToString("F3")).Append(',').Append(data.busy[k].ToString("F3")).Append(',').Append(data.gc[k]).Append(',').Append(heap[k]/1024).Append(',').Append(data.act[k]?1:0).Append('\n');System.IO.File.WriteAllText(System.IO.Path.Combine(evA,"perf_"+tag+".csv"),sb.ToString());
// The median takes the upper middle value, so with 4 sorted samples it uses index 2, and it is 0
// when there are no samples. allocKBperFrame divides the summed heap increase by the frame count.
// At most 12 spikes are listed.
var med=new System.Collections.Generic.List<float>(data.ms);med.Sort();data.med=med.Count>0?med[med.Count/2]:0;var all=System.Linq.Enumerable.Range(0,data.ms.Count);string s="PERF "+tag+" focused="+UnityEngine.Application.isFocused+" screen="+UnityEngine.Screen.width+"x"+UnityEngine.Screen.height+" median="+data.med.ToString("F2")+data.qt("all",all);if(active!=null)s+=data.qt("active",System.Linq.Enumerable.Where(all,data.qw));var spikes=System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(all,data.qx),data.qy));s+=" | gc0="+(data.gc.Count>0?data.gc[data.gc.Count-1]:0)+" allocKBperFrame="+(data.ms.Count>0?q/1024f/data.ms.Count:0).ToString("F1")+" spikes>2xMed="+spikes.Count+" ["+System.String.Join(" ",System.Linq.Enumerable.Take(spikes,12))+"]";LogA(s);}
// The samples of one window: seconds since its start, frame ms, busy ms (-1 without recorder data), gen-0
// collections, the callback's value per frame, and the median frame ms.
private sealed class af{public System.Collections.Generic.List<float>t,ms,busy;public System.Collections.Generic.List<int>gc;public System.Collections.Generic.List<bool>act;public float med;
// Frame count, mean, 95th percentile and worst frame ms, and the mean busy ms, over the given frames.
public string qt(string label,System.Collections.Generic.IEnumerable<int>frames){var f=System.Linq.Enumerable.ToList(frames);if(f.Count==0)return " | "+label+" n=0";var m=System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(f,k=>ms[k]));m.Sort();return " | "+label+" n="+f.Count+" mean="+System.Linq.Enumerable.Average(m).ToString("F2")+" p95="+m[System.Math.Min(m.Count-1,(int)(m.Count*.95f))].ToString("F2")+" max="+m[m.Count-1].ToString("F2")+" busy="+System.Linq.Enumerable.Average(f,k=>busy[k]).ToString("F2");}
public bool qw(int k)=>act[k];
public bool qx(int k)=>ms[k]>2*med;
public string qy(int k)=>t[k].ToString("F2")+":"+ms[k].ToString("F1");}}}
