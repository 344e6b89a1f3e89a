/*
 * Draws each client's leaning on every style as a step from -2 to 2. It then turns those steps
 * into effect figures, lead-time windows, motive weights and plain-English facts. Draw adds
 * archetype, trait and money leans, subtracts the population average from WorldLean and adds
 * seeded noise before Cut buckets the score, so the client base centres near zero. WorldLean
 * results are cached per archetype list and option triple. Learned reveals the strongest steps as
 * trips are delivered.
 */
using System.Runtime.CompilerServices;
using BelveRo.Core.Domain;
namespace BelveRo.Core.Clients; public static class ClientStyles {
  /// <summary>
  /// Weakly keyed by the archetype list instance, so cached world leans live only as long as that
  /// list does; the inner map holds one result per option triple.
  /// </summary>
  static readonly ConditionalWeakTable<IReadOnlyList<ClientArchetype>,
    System.Collections.Concurrent.ConcurrentDictionary<(ClientStylesOptions,ClientTraitOptions,ClientMoneyOptions),
      Dictionary<string,double>>> Offsets =new();
  /// <summary>
  /// With no time given, only the drawn step counts; a time adds the state offset before clamping,
  /// so a drawn 2 plus a state of 1 still gives 2.
  /// </summary>
  public static int Step(Client c,string style,ClientStylesOptions o,
    DateTime? at=null)=> o is {Enabled:true}?Math.Clamp(
      (c.Profile.Styles!=null&&c.Profile.Styles.TryGetValue(style,out var s)?s:0)
      +(at is {} t?ClientStates.Step(c,style,o.States,t):0),-2,2):0;
  public static double Effect(Client c,string style,string effect,ClientStylesOptions o,
    double neutral=1,DateTime? at=null)=>Figure(Step(c,style,o,at),style,effect,o,neutral);
  /// <summary>
  /// Tables hold five values for steps -2 to 2, so step -1 reads index 1; a missing style, a
  /// missing effect or a wrong-length table yields neutral.
  /// </summary>
  public static double Figure(int step,string style,string effect,ClientStylesOptions o,double neutral=1)=>
    o is null||!o.Effects.TryGetValue(style,out var es)||!es.TryGetValue(effect,out var fig)
      ||fig.Length!=5?neutral:fig[Math.Clamp(step,-2,2)+2];
  public static Dictionary<string,int> Draw(Client c,IReadOnlyList<ClientArchetype> archetypes,
    ClientStylesOptions o,ClientTraitOptions? traits,ClientMoneyOptions? money) {
    var world=Offsets.GetValue(archetypes,_=>new()).GetOrAdd((o,traits,money),k=>WorldLean(archetypes,k.Item1,k.Item2,k.Item3));
    var heldTraits=traits is null?new List<string>():ClientTraits.Of(c.Id,traits).Select(t=>t.Key).ToList();
    var styles=new Dictionary<string,int>(); var rng=LivesRoll.Mixed(c.Id,"styles");
    foreach(var style in ClientStyle.All) {
      // The Value term rises when the client's sensitivity is below the money mean. Subtracting
      // the world lean centres each style's average score near zero, and Value gets half the
      // noise.
      var z=Lean(o.ByArchetype,c.ArchetypeId,style)
        +heldTraits.Sum(t=>Lean(o.ByTrait,t,style))
        +(style=="Value"&&ClientMoney.Traits(c,money) is (_,var p)&&o.ValueSensitivitySpread>0
          ?(money!.MeanSensitivity-p)/o.ValueSensitivitySpread:0)
        -world.GetValueOrDefault(style)+Normal(rng)*(style=="Value"?0.5:1.0);
      styles[style]=Cut(z,o.Cuts);
    }
    return styles;
  }
  /// <summary>
  /// Lower cuts are strict and upper cuts inclusive, so ties fall toward zero: with cuts -1.5,
  /// -0.5, 0.5 and 1.5, z of -0.5 or 0.5 gives 0, and -1.6 gives -2.
  /// </summary>
  public static int Cut(double z,double[] cuts) {var c=cuts is {Length:4}?cuts:ClientStylesOptions.BaseCuts;
    return z<c[0]?-2:z<c[1]?-1:z<=c[2]?0:z<=c[3]?1:2;}
  static double Lean(Dictionary<string,Dictionary<string,double>> by,string key,string style)=>
    by.TryGetValue(key,out var m)&&m.TryGetValue(style,out var w)?w:0.0;
  public static Dictionary<string,double> WorldLean(IReadOnlyList<ClientArchetype> archetypes,
    ClientStylesOptions o,ClientTraitOptions? traits,ClientMoneyOptions? money=null) {
    var total=archetypes.Sum(a=>Math.Max(0,a.Weight));
    var traitsOn=traits is {Enabled:true}&&traits.Traits.Count>0;
    var count=traitsOn?2 + traits!.ThirdTraitPercent/100:0;          // traits per client = 2 + third chance
    var pool=traitsOn?traits!.Traits.Where(t=>t.Share>0).ToList():new List<ClientTrait>();
    var shareSum=pool.Sum(t=>t.Share);
    var lean=new Dictionary<string,double>();
    foreach(var style in ClientStyle.All) {
      var byType=total>0?archetypes.Sum(a=>Math.Max(0,a.Weight)*Lean(o.ByArchetype,a.Id,style))/total:0;
      // A trait's chance of being held is estimated as its part of the expected trait count,
      // capped at 1: four equal traits at 2.25 traits per client give 0.5625 each.
      var byTrait=shareSum>0?pool.Sum(t=>Math.Min(1,count*t.Share/shareSum)*Lean(o.ByTrait,t.Key,style)):0;
      lean[style]=byType+byTrait;
      // Mirrors Draw's Value term, using each archetype's mean sensitivity in place of a single
      // client's.
      if(style=="Value"&&money is {Enabled:true}&&o.ValueSensitivitySpread>0&&total>0)
        lean[style]+=archetypes.Sum(a=>Math.Max(0,a.Weight)*(money.MeanSensitivity-MeanSensitivity(a.Id,money)))
          /total/o.ValueSensitivitySpread;
    }
    return lean;
  }
  static double MeanSensitivity(string archetype,ClientMoneyOptions m) {
    // Falls back to the default bands, then to {1,1}. The range is clamped to the table length, so
    // bands {3,1} against a two-entry table average entries 1 and 2, and bands past the table read
    // the money mean.
    var b=m.BandsByArchetype.TryGetValue(archetype,out var x)&&x is {Length:2}?x:m.DefaultBands is {Length:2}?m.DefaultBands:new[]{1,1};
    int lo=Math.Max(1,Math.Min(b[0],b[1])),hi=Math.Min(Math.Max(1,m.SensitivityByBand.Length),Math.Max(b[0],b[1]));
    if(hi<lo)hi=lo;
    return Enumerable.Range(lo,hi-lo+1).Average(band=>m.SensitivityByBand.Length>=band?m.SensitivityByBand[band-1]:m.MeanSensitivity);
  }
  /// <summary>
  /// Box–Muller transform; taking 1 minus NextDouble keeps the logarithm's argument above zero.
  /// </summary>
  public static double Normal(Random r) => Math.Sqrt(-2*Math.Log(1-r.NextDouble()))*Math.Cos(2*Math.PI*r.NextDouble());
  public static Dictionary<string,double> MotiveFactors(Client c,ClientStylesOptions o) {
    // Sorting fixes the order in which keys take seeded draws. Factors are then rescaled so the
    // motive-weighted total is unchanged: weights A=2 and B=1 with raw factors 1.2 and 1.0 give a
    // scale of 3/3.4, so A becomes 1.0588 and B becomes 0.8824.
    var keys=c.Profile.Motives.Where(kv=>kv.Value>0).Select(kv=>kv.Key).Order(StringComparer.Ordinal).ToList();
    var rng=LivesRoll.Mixed(c.Id,"style:motives");
    var raw=keys.ToDictionary(k=>k,_ =>1+( (rng.NextDouble()*2-1)*o.MotiveSpreadPercent/100.0));
    var m=keys.Sum(k=>c.Profile.Motives[k]);
    var weighted=keys.Sum(k=>c.Profile.Motives[k]*raw[k]);
    var scale=weighted>0?m/weighted:1;
    return raw.ToDictionary(kv=>kv.Key,kv=>Math.Round(kv.Value*scale,4));
  }
  public static IReadOnlyDictionary<string,double> Motives(Client c,ClientStylesOptions o) {
    if(o is not {Enabled:true}||(c.Profile.MotiveFactors is not {Count:>0}f))return c.Profile.Motives;
    return c.Profile.Motives.ToDictionary(kv=>kv.Key,kv=>kv.Value*f.GetValueOrDefault(kv.Key,1.0));
  }
  public static (int Min,int Max) LeadDays(Client c,ClientStylesOptions o) {
    var min=c.Profile.LeadTimeDaysMin;var max=Math.Max(c.Profile.LeadTimeDaysMin,c.Profile.LeadTimeDaysMax);
    if(o is not {Enabled:true}||c.Profile.Styles is null||max<=min)return (min,max);
    // The window is 40% of the range, centred at the Lead fraction (0.5 when no table exists) and
    // clamped inside. With min 2, max 12 and lead 0.8 it runs 8 to 12; lead 1 gives 10 to 12.
    var lead=Math.Clamp(Effect(c,"Planning","Lead",o,0.5),0,1);
    var span=(max-min)*0.4;
    var mid=min+(max-min)*lead;
    var lo=Math.Clamp(mid-span/2,min,max);
    var hi=Math.Clamp(mid+span/2,min,max);
    return ((int)Math.Round(lo),Math.Max((int)Math.Round(lo),(int)Math.Round(hi)));
  }
  public static double LeadMid(Client c,ClientStylesOptions o) {
    var min=c.Profile.LeadTimeDaysMin;var max=Math.Max(c.Profile.LeadTimeDaysMin,c.Profile.LeadTimeDaysMax);
    if(o is not {Enabled:true}||c.Profile.Styles is null||max<=min)return Math.Max(0.5,(min+max)/2.0);
    var lead=Math.Clamp(Effect(c,"Planning","Lead",o,0.5),0,1);
    return Math.Max(0.5,min+(max-min)*lead);
  }
  public static IReadOnlyList<StyleFact> Facts(Client c,int deliveredTrips,ClientStylesOptions o) {
    var list=new List<StyleFact>();
    list.AddRange(Learned(c,deliveredTrips,o).Select(x=>new StyleFact(x.Style,x.Step,ClientStyle.Words(x.Style,x.Step)??"",How(x.Style,x.Step))));
    return list;
  }
  static readonly Dictionary<string,(string Down,string Up)> Hows=new() {
    ["Trust"]=("Their loyalty grows more slowly than most, and fades more slowly too.",
               "Their loyalty grows faster than most, and fades faster without trips."),
    ["Value"]=("A great ride wins less loyalty with them; the price matters more.",
               "A great ride or a larger aircraft wins more loyalty with them."),
    ["Planning"]=("Their trips post closer to departure, and they change plans more often.",
                  "Their trips post further ahead, and they rarely change them."),
    ["Allegiance"]=("Rivals court them first, and they look around longer when free.",
                    "Rivals court them less, and they hold to their usual operator."),
    ["Patience"]=("A late arrival costs more of their loyalty than most.",
                  "A late arrival costs less of their loyalty than most."),
    ["Voice"]=("They rarely write after a trip, and recommend you less often.",
               "They write after trips more often, and recommend you more often."),
    ["Steadiness"]=("They call off bookings more often than most.","They rarely call off a booking."),
  };
  /// <summary>
  /// Empty for a neutral step or for a style with no wording.
  /// </summary>
  public static string How(string style,int step) =>
    step!=0&&Hows.TryGetValue(style,out var pair)?(step<0?pair.Down:pair.Up):"";
  public static ClientProfile WithoutStyles(ClientProfile p) {
    // Returns the same instance when there is nothing to strip; otherwise it clears both fields on
    // a copy.
    if(p.Styles is null&&p.MotiveFactors is null)return p;
    var np=ClientFactory.Copy(p);
    np.Styles=null; np.MotiveFactors=null;
    return np;
  }
  public static IReadOnlyList<(string Style,int Step)> Learned(Client c,int deliveredTrips,ClientStylesOptions o) {
    // Uses drawn steps without state offsets and ranks them by size, then by ClientStyle.All
    // order. Each delivered trip reveals LearnedPerTrip more (at least one), so two trips at one
    // per trip show the two strongest.
    if(o is not {Enabled:true}||c.Profile.Styles is null||deliveredTrips<=0)return Array.Empty<(string,int)>();
    var ranked=ClientStyle.All.Select((s,i)=>(Style:s,Step:Step(c,s,o),Order:i))
      .Where(x=>x.Step!=0).OrderByDescending(x=>Math.Abs(x.Step)).ThenBy(x=>x.Order)
      .Take(deliveredTrips*Math.Max(1,o.LearnedPerTrip)).Select(x=>(x.Style,x.Step)).ToList();
    return ranked;
  }
}
