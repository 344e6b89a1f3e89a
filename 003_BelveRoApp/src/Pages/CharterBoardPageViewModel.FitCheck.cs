/*
 * Checks each charter job against the player's aircraft, location, luggage, ratings and
 * reputation, and builds a CharterFit whose Blockers say why the job can't be taken. The nested oq
 * class does the evaluation. It records distance notes in a shared nowOnly set, so FirstBlocker
 * and IsLasting can tell them apart from lasting blockers. BoardFilterScope and BoardMapScope
 * carry the values that filter, sort and map lambdas need, and forward to the owning view model's
 * Passes, PerHour, InMode and lookup tables. RegionMatch compares region ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelveRo.App.Controls;
using BelveRo.App.Shell;
using BelveRo.Data;
using BelveRo.Core.Cabin;
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Pilot;
using BelveRo.Core.Reputation;
using BelveRo.Core.Trips;

namespace BelveRo.App.Pages;

public sealed partial class CharterBoardPageViewModel : PageViewModel
{
    private sealed partial class oq
    {
        /// <summary>
        /// Returns null when there is nothing to evaluate against: no jet type for a non-freelance
        /// job, or an unknown operator aircraft type for a freelance job. Otherwise each check that
        /// fails appends one blocker line, in order.
        /// </summary>
        internal CharterFit EvaluateFit(Trip j)
        {
            // Keeps the distance only when it exceeds reach. With reach 200, a trip 350 nm away
            // gives 350, while one 150 nm away or missing from away gives null.
            double? a = ((away.GetValueOrDefault(((Entity)j).Id) is double b && b > reach) ? new double?(b) : ((double?)null));
            CharterFit c;
            if (!j.IsFreelance)
            {
                AircraftType type = jet?.Type;
                c = ((type != null) ? CharterEligibility.Evaluate(j, type, owner._options, owner._economy.UpgradeBonus.MaxPercent, tail, owner._cabinOptions) : null);
                // The distance to the jet goes through NoteNowOnly, so it blocks booking now but
                // is skipped when FirstBlocker picks the reason shown for the row.
                if (c != null && pilotFromJet.HasValue && pilotFromJet.GetValueOrDefault() is double d && d > reach)
                {
                    c = c with
                    {
                        Blockers = c.Blockers.Append(NoteNowOnly($"You're {d:N0} nm from your jet: fly there by airline first")).ToList()
                    };
                }
                if (c != null)
                {
                    AircraftType type2 = jet?.Type;
                    if (type2 != null && bags.TryGetValue(((Entity)j).Id, out var value))
                    {
                        // A non-null text from Luggage is added as a lasting blocker. This runs
                        // only when the trip has an entry in bags.
                        string text = Luggage.NeverFitsBlocker(value, type2);
                        if (text != null)
                        {
                            c = c with
                            {
                                Blockers = c.Blockers.Append(text).ToList()
                            };
                        }
                    }
                }
            }
            else
            {
                // Freelance jobs are judged against the operator's aircraft type rather than the
                // player's jet.
                if (j.OperatorAircraftType == null || !types.TryGetValue(j.OperatorAircraftType, out var value2))
                {
                    return null;
                }
                c = CharterEligibility.Evaluate(j, value2, owner._options, owner._economy.UpgradeBonus.MaxPercent);
                AircraftRatingInfo value3 = owner._infos?.GetValueOrDefault(value2.JetCardName);
                // Sandbox pilots skip the rating check, and so do types with no rating info.
                if (!pilot.IsSandbox && value3 != null && !RatingRules.CanFly(pilot.Held, value3))
                {
                    string str = RatingCodes.Phrase(RatingRules.Required(value3));
                    c = c with
                    {
                        Blockers = c.Blockers.Append("Needs the " + str).ToList()
                    };
                }
                if (a.HasValue && a.GetValueOrDefault() is double v)
                {
                    c = c with
                    {
                        Blockers = c.Blockers.Append(NoteNowOnly($"You're {v:N0} nm away: fly there by airline first")).ToList()
                    };
                }
            }
            // Client reputation is checked only for non-freelance jobs, per client group.
            // Freelance jobs use the pilot hire floor below instead.
            if (!pilot.IsSandbox && !j.IsFreelance && c != null)
            {
                double num = ReputationRules.Required(j, owner._repOptions);
                if (num > rep.Groups[j.ClientGroup])
                {
                    c = c with
                    {
                        Blockers = c.Blockers.Append($"Needs {num:0} reputation with {ReputationRules.GroupName(j.ClientGroup)} clients (you have {rep.Groups[j.ClientGroup]:0})").ToList()
                    };
                }
            }
            if (!pilot.IsSandbox && j.IsFreelance && c != null && rep.Pilot < owner._repOptions.PilotHireFloor)
            {
                c = c with
                {
                    Blockers = c.Blockers.Append($"Operators won't hire you below {owner._repOptions.PilotHireFloor:0} pilot reputation").ToList()
                };
            }
            // A taken trip replaces every earlier blocker with the single booking line.
            if (j.Status == TripStatus.Taken && c != null)
            {
                c = c with
                {
                    Blockers = new[] { "Booked by " + j.TakenByOperatorName }
                };
            }
            return c;
        }

        /// <summary>
        /// Membership is by text, so any blocker with identical wording counts as now-only.
        /// </summary>
        internal string NoteNowOnly(string line)
        {
            nowOnly.Add(line);
            return line;
        }

        internal string FirstBlocker((Trip, CharterFit) x)
        {
            // Tries the first non-now-only blocker first. If there is none, a non-freelance trip
            // with no fit gets the no-aircraft message. Otherwise, including a fit with only
            // now-only or no blockers, it falls back to TripRules.BookBlocker.
            return x.Item2?.Blockers.FirstOrDefault((string b) => !nowOnly.Contains(b)) ?? ((x.Item2 == null && !x.Item1.IsFreelance) ? "You have no aircraft for this job." : null) ?? TripRules.BookBlocker(x.Item1, at, owner._options.Bookings);
        }

        internal bool IsLasting(string b)
        {
            return !nowOnly.Contains(b);
        }
    }

    /// <summary>
    /// Captures owner, now and the selected id, so row filters and sort keys can run as instance
    /// methods.
    /// </summary>
    private sealed class BoardFilterScope
    {
        public CharterBoardPageViewModel owner;

        public DateTime now;

        public Guid sel;

        internal bool Passes((Trip, CharterFit) x)
        {
            return owner.Passes(x, now);
        }

        internal decimal PerHour((Trip, CharterFit) x)
        {
            return owner.PerHour(x);
        }

        internal double Distance((Trip, CharterFit) x)
        {
            // A trip with no recorded distance sorts as 0.
            return owner._away.GetValueOrDefault(x.Item1.Id) ?? 0.0;
        }

        internal bool IsSelected(CharterRow r)
        {
            return r.Id == sel;
        }

        internal bool InMode((Trip, CharterFit) x)
        {
            return owner.InMode(x.Item1);
        }

        internal bool IsLaterInMode((Trip, CharterFit) x)
        {
            if (owner.InMode(x.Item1))
            {
                // Counts only trips already in the current mode that IsLater places beyond
                // owner.SoonDays.
                return CharterBoardPageViewModel.IsLater(x.Item1, now, owner.SoonDays);
            }
            return false;
        }

        internal bool IsFreeInMode((Trip, CharterFit) x)
        {
            if (owner.InMode(x.Item1))
            {
                return x.Item1.Status == TripStatus.Open;
            }
            return false;
        }
    }

    private sealed class BoardMapScope
    {
        public CharterBoardPageViewModel owner;

        public Dictionary<Guid, Trip> byId;

        public string kept;

        public CharterRow picked;

        internal string ShortName(string icao)
        {
            // Falls back to the ICAO code when the name is missing or empty.
            return owner._names.GetValueOrDefault(icao) is string text && text.Length > 0 ? ShellViewModel.Short(text) : icao;
        }

        internal GeoPoint? PositionOf(string icao)
        {
            if (!owner._positions.TryGetValue(icao, out (double, double) value))
            {
                return null;
            }
            return new GeoPoint(value.Item1, value.Item2);
        }

        internal Trip TripFor(CharterRow r)
        {
            return byId.GetValueOrDefault(r.Id);
        }

        internal bool IsKeptPin(EarthPin d)
        {
            // Airport pins are matched by an id of the form "airport:" followed by the code.
            return d.Id == "airport:" + kept;
        }

        internal bool IsPicked((Trip, CharterFit) x)
        {
            // Expects picked to be set before this is called.
            return ((Entity)x.Item1).Id == picked.Id;
        }

        internal bool IsChosen(MapRegionPick p)
        {
            return owner.ChosenRegions.Any((BoardRegionChoice r) => r.Id == p.Id);
        }
    }

    private sealed class RegionMatch
    {
        public MapRegionPick p;

        /// <summary>
        /// Holds the pick so a region can be matched by id without capturing a closure.
        /// </summary>
        internal bool Matches(BoardRegionChoice r)
        {
            return r.Id == p.Id;
        }
    }
}
