/*
 * Keeps firm office networks current and starts client projects. NetworksDayAsync works in stages
 * and saves after each one. It first repairs networks, then opens at most one office per growing
 * network, then tops offices up with travellers, and finally founds new networks until the
 * configured count is reached. OfficeAsync creates and staffs an office, and BrandAsync finds an
 * unused brand. NetworkCentres caches the parsed centres and keeps only those whose airport
 * belongs to a known region. StartProjectsAsync skips clients that already hold a project, and
 * fetches race events through RacesAsync only once a client can take racing work.
 */
using Microsoft.EntityFrameworkCore;using Microsoft.Extensions.Logging;using BelveRo.Core.Charters;using BelveRo.Core.Clients;using BelveRo.Core.Domain;using BelveRo.Core.Events;using BelveRo.Core.Fuel;
namespace BelveRo.Data;
public sealed partial class CharterBoardService:ICharterBoardService{
private async Task NetworksDayAsync(IReadOnlyList<Region>regions,FirmNetworkOptions networkOptions,AccountsOptions accounts,DateTime now,CancellationToken ct){
await using var save=await _saveFactory.CreateDbContextAsync(ct);
var centres=NetworkCentres(regions);
// When fewer centres match than OfficeRange[0], the whole pass returns, repairs included. For
// example, a minimum of 2 with 1 matching centre does nothing.
if(centres.Count<networkOptions.OfficeRange[0])return;
var offices=await save.Firms.Where(f=>f.NetworkId!=null&&f.FoldedUtc==null).ToListAsync(ct);
foreach(var grouped in offices.GroupBy(f=>f.NetworkId!.Value).ToList()){
        var members=grouped.ToList();
// A one-member network is dissolved and removed from offices, so later stages skip it. A network
// with no head gets one from NextHeadOffice. Where there are several heads, only the lowest Id
// keeps the flag.
if(members.Count==1){var lone=members[0];lone.NetworkId=null;lone.IsHeadOffice=false;offices.Remove(lone);await FirmLifeService.DropNetworkDatesAsync(save,lone,[],true,ct);continue;}var heads=members.Where(f=>f.IsHeadOffice).OrderBy(f=>f.Id).ToList();if(heads.Count==0){var next=FirmNetworks.NextHeadOffice(members);if(next!=null)next.IsHeadOffice=true;}foreach(var extra in heads.Skip(1))extra.IsHeadOffice=false;}
await save.SaveChangesAsync(ct);
// Regrouped after the repairs, so dissolved networks are no longer counted.
var networks=offices.GroupBy(f=>f.NetworkId!.Value).ToList();
// With Seed set, the draws repeat for that seed.
var random=Seed is{}seed?new(seed+7):new Random();
var opened=0;
// Only networks whose head has Health "Growing" expand. Each candidate office name maps to its
// region, and any name already held by a firm marks that region taken for NextOffice. Saving after
// each network lets the next name lookup see the office just opened.
foreach(var network in networks){var head=network.FirstOrDefault(f=>f.IsHeadOffice);if(head is null||head.Health!="Growing")continue;var brand=FirmNetworks.BrandOf(head.Name);var names=new Dictionary<string,string>(StringComparer.Ordinal);foreach(var candidate in centres)names.TryAdd(FirmNetworks.OfficeName(brand,candidate.City),candidate.RegionId);var nameList=names.Keys.ToList();var taken=(await save.Firms.AsNoTracking().Where(f=>nameList.Contains(f.Name)).Select(f=>f.Name).ToListAsync(ct)).Select(n=>names[n]).ToHashSet();var latest=network.Max(f=>f.CreatedUtc);var centre=FirmNetworks.NextOffice(centres,network.Select(f=>f.RegionId).ToHashSet(),latest,now,networkOptions,taken);if(centre is null)continue;if(await OfficeAsync(save,brand,head.Industry,network.Key,centre,false,accounts,now,head.FoundedUtc,ct)is not null)opened++;await save.SaveChangesAsync(ct);}
var joined=0;
// The target is the smaller of TravellersPerOffice and MaxTravellers. With 4 and 3 and People at
// 1, two join. Offices opened in this pass are staffed by OfficeAsync instead.
foreach(var office in offices.Where(f=>f.People<Math.Min(networkOptions.TravellersPerOffice,f.MaxTravellers)))joined+=await BoardWaitingCompaniesAsync(office,Math.Min(networkOptions.TravellersPerOffice,office.MaxTravellers)-office.People,save,now,ct);
if(joined>0)await save.SaveChangesAsync(ct);
var made=0;
var count=networks.Count;
// count rises on every attempt, even when no brand is found, so the loop is bounded. The first
// office is the head and takes networkId as its Id, and all offices share one founded date.
while(count<networkOptions.Count){var plan=FirmNetworks.Draw(centres,networkOptions,random);if(plan is null)break;var brand=await BrandAsync(save,plan,random,ct);if(brand!=null){var networkId=Guid.NewGuid();var founded=FirmLife.DrawnFoundedUtc(networkId,now);var first=true;foreach(var centre in plan.Offices){await OfficeAsync(save,brand,plan.Industry,networkId,centre,first,accounts,now,founded,ct,first?networkId:null);first=false;}await save.SaveChangesAsync(ct);made++;}count++;}
if(made+opened>0)_logger.LogInformation("Firm networks: {Made} founded, {Opened} offices opened ({Count} networks)",made,opened,networks.Count+made);
}
private async Task<Firm?>OfficeAsync(SaveDbContext save,string brand,string industry,Guid networkId,NetworkCentre centre,bool head,AccountsOptions accounts,DateTime now,DateTime?founded,CancellationToken ct,Guid?id=null){
        var name=FirmNetworks.OfficeName(brand,centre.City);
// A name clash adds nothing and returns null, so the caller does not count the office.
if(await save.Firms.AnyAsync(f=>f.Name==name,ct))return null;
var firm=new Firm{Id=id??Guid.NewGuid(),Name=name,RegionId=centre.RegionId,Industry=industry,Group=ClientGroup.Corporate,HqIcao=centre.Icao,NetworkId=networkId,IsHeadOffice=head,DrawnUtc=now,FoundedUtc=founded??now};
// MaxTravellers is derived from the Id, so the Id must be set first.
firm.MaxTravellers=Firms.MaxTravellersOf(firm.Id,accounts);
save.Firms.Add(firm);
await BoardWaitingCompaniesAsync(firm,Math.Min(accounts.Networks.TravellersPerOffice,firm.MaxTravellers),save,now,ct);
return firm;
}
private async Task<string?>BrandAsync(SaveDbContext save,NetworkPlan plan,Random random,CancellationToken ct){
var names=LoadNames();
// Uses the industry's own suffixes when that list is non-empty, otherwise the general ones.
var suffixes=names.IndustrySuffixes is{}bySector&&bySector.TryGetValue(plan.Industry,out var own)&&own.Count>0?own:names.CompanySuffixes;
// Up to 20 tries. A brand is rejected if a firm has exactly that name or a name starting with the
// brand plus ", ". After 20 failures it returns null.
var tries=0;while(tries++<20){var brand=names.CompanyPrefixes[random.Next(names.CompanyPrefixes.Count)]+" "+suffixes[random.Next(suffixes.Count)];var office=brand+", ";if(!await save.Firms.AnyAsync(f=>f.Name==brand||f.Name.StartsWith(office),ct))return brand;}
return null;
}
private IReadOnlyList<NetworkCentre>NetworkCentres(IReadOnlyList<Region>regions){
// The centres are parsed once. A missing file returns empty without caching, so a later call tries
// again.
if(_centres is null){
var path=Path.Combine(AppContext.BaseDirectory,"data","financial-centres.csv");
if(!File.Exists(path))return[];
using var reader=File.OpenText(path);
_centres=Roadshows.ParseCentres(reader);
}
var regionOf=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
// The first region that lists an airport wins, and ICAO codes match case-insensitively.
foreach(var region in regions)foreach(var airport in region.Airports)regionOf.TryAdd(airport,region.Id);
return _centres.Where(c=>regionOf.ContainsKey(c.Icao)).Select(c=>new NetworkCentre(c.City,c.Icao,regionOf[c.Icao],c.GfciRank)).ToList();
}
private async Task<IReadOnlyList<RealEvent>>RacesAsync(WorldGeo geo,DateTime now,CancellationToken ct){
// The cache is reused for six hours, measured against the now passed in.
if(_races is({}loaded,var cached)&&(now-loaded).TotalHours<6)return cached;
var projectOptions=_clientLives.Projects;
var begins=DateOnly.FromDateTime(now);
// Covers the latest first date plus the longest project plus one day. With 30 and 4 weeks that
// gives 59 days. When _events is null, the empty list is still cached.
var days=projectOptions.FirstDateRange[1]+projectOptions.WeeksRange[1]*7+1;
var all=_events==null?[]:(await _events.ListAsync(begins,begins.AddDays(days),ct)).Where(e=>e.Category==EventCategory.Motorsport&&e.AirportIcao is{}icao&&geo.Usable.ContainsKey(icao)).ToList();
_races=(now,all);
return all;}
private async Task StartProjectsAsync(SaveDbContext save,IReadOnlyList<(Client Client,IReadOnlyList<DateTime> Due)>due,ClientWorld world,WorldGeo geo,IReadOnlyList<Region>regions,CharterGenerator generator,IReadOnlyDictionary<AircraftClass,ClassProfile>profiles,DateTime now,CancellationToken ct){
var lives=_clientLives;
if(lives is null or not{ProjectsOn:true})return;
var ids=due.Select(d=>d.Client.Id).Distinct().ToList();
var open=await save.ClientProjects.AsNoTracking().Where(p=>ids.Contains(p.ClientId)&&(p.Status==ProjectStatus.Planned||p.Status==ProjectStatus.Running)).Select(p=>p.ClientId).ToListAsync(ct);
// Adds projects tracked in this context but not yet saved to the open ones already in the
// database.
var inHand=open.Concat(save.ClientProjects.Local.Where(ClientProjects.InHand).Select(p=>p.ClientId)).ToHashSet();
var regionOf=ClientWorld.CitiesOf(regions);
IReadOnlyList<RealEvent>?races=null;
foreach(var(client,months)in due){if(inHand.Contains(client.Id))continue;if(races==null&&ClientProjects.KindsFor(client,lives).Contains("racing"))races=await RacesAsync(geo,now,ct);
var inputs=new ProjectInputs(world,races??[],icao=>regionOf.GetValueOrDefault(icao),BlockHours(client.PreferredClass,profiles,geo),_economy.CharterRatesPerHour.GetValueOrDefault(ClassProfiles.RateKey(client.PreferredClass)),generator.MoneyOf(client),_options.Clients.EventTrips,_options.WeekMaxDays,icao=>CityOf(geo,icao));
var draw=ClientProjects.Draw(client,months,now,inputs,lives);if(draw is null)continue;
var keptByClient=await KeptDatesAsync(save,[client.Id],now,ct);
// A draw without kept dates decides whether the kept dates are looked up. When kept dates exist,
// the draw is repeated with them and may then come back null.
if(keptByClient.Count>0)draw=ClientProjects.Draw(client,months,now,inputs with{Kept=keptByClient.GetValueOrDefault(client.Id)},lives);
if(draw is null)continue;
// Marking the client in hand stops a repeated due entry from starting a second project in this
// call.
await StartProjectAsync(save,client,draw,profiles,geo,now,ct);inHand.Add(client.Id);}}
}
