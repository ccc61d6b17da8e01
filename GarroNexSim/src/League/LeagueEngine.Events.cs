/*
 * Runs the league's story layer: random events at the end of each round, match reports, and the
 * article log they all write to. RunEvents makes three trials, and each success calls FireOne.
 * FireOne draws a weighted template from those that are off cooldown, under their season cap and
 * with a valid player or team. It then applies the effect to the shared player state, refreshes
 * any news flag, stamps the cooldown map and logs a filled-in article. MatchReport turns a
 * committed fixture and its simulated plays into text. Every article goes through AddArticle,
 * which stamps it, feeds the stock and trims the log that the eligibility checks read back.
 */
namespace GarroNex.Sim.League;

/// <summary>
/// Narrative events and articles: injuries, suspensions, form swings and news stories fired
/// at the end of each round, match reports, and the article log.
/// </summary>
public sealed partial class LeagueEngine
{
    /// <summary>
    /// Template ids are keys. StockFromNews, the cooldowns and the per-season counts all match on
    /// them. Two templates share the "proteanRumours" flag, so either one refreshes it.
    /// </summary>
    static readonly List<EventTemplate> Templates = new()
    {
        new EventTemplate { Id = "inj-hamstring", MaxPerSeason = 3, Weight = 3, Effect = EventEffect.Injury, Matches = new[] { 1, 1, 2, 2, 3 },
            Headline = "{SURNAME} PULLS UP LAME",
            Body = "{Name} limped off the piste clutching a hamstring after chasing down a loose boule. The {team} expect {n} on the sidelines." },
        new EventTemplate { Id = "inj-wet-piste", Weight = 2, Effect = EventEffect.Injury, Matches = new[] { 1, 2 },
            Headline = "SLICK PISTE CLAIMS {SURNAME}",
            Body = "Rainwater pooling on the Gemsteader piste has claimed another victim: {Name} turned an ankle on the way to the plates and will miss {n}. Groundskeepers blame the drains. The drains have not commented." },
        new EventTemplate { Id = "inj-training", MaxPerSeason = 2, Weight = 2, Effect = EventEffect.Injury, Matches = new[] { 1, 2 },
            Headline = "TRAINING MISHAP FOR THE {TEAM}",
            Body = "{Name} took a stray boule to the knee during a {team} training session. Club medics expect {n} out and no lasting damage." },
        new EventTemplate { Id = "inj-concession", Weight = 1, Effect = EventEffect.Injury, Matches = new[] { 1 },
            Headline = "CONCESSION STAND CLAIMS {SURNAME}",
            Body = "{Name} will miss {n} after a synth-pork sandwich from the Boulodrome concession stand. The vendor maintains the batch was 'within acceptable tolerances'." },
        new EventTemplate { Id = "inj-smog", Weight = 0.7, Noir = true, Effect = EventEffect.Injury, Matches = new[] { 1, 2 },
            Headline = "SMOG LUNG SIDELINES {SURNAME}",
            Body = "{Name} has been ordered to rest after training through a 'Hazardous' air-quality day. League officials declined to move practice indoors, citing the cost of air." },
        new EventTemplate { Id = "inj-mugging", Weight = 0.7, Noir = true, Effect = EventEffect.Injury, Matches = new[] { 1, 2 },
            Headline = "{SURNAME} ROUGHED UP NEAR THE BOULODROME",
            Body = "{Name} was found nursing bruised ribs in a service alley behind the Gemsteader Boulodrome. Enforcers took a statement, noted the missing wallet and closed the file before the ink was dry. Expected out: {n}." },
        new EventTemplate { Id = "sync-drift", Weight = 1.2, Noir = true, Effect = EventEffect.SyncInjury, Matches = new[] { 1, 2 }, Cooldown = 6,
            Headline = "SYNC DISPLACEMENT FOR {SURNAME}",
            Body = "{Name} was admitted to a clinic in {city} after a reflex SyncDisk drifted out of alignment overnight. The {team} physician calls it a routine recalibration. The clinic's billing department calls it something else. Out: {n}." },
        new EventTemplate { Id = "sync-bootleg", Weight = 0.7, Noir = true, Effect = EventEffect.SyncInjury, Matches = new[] { 2 }, Cooldown = 10,
            Headline = "{SURNAME}'S BACK-ALLEY UPGRADE GOES WRONG",
            Body = "{Name} is recovering after an unlicensed SyncDisk, installed in a back room above a pawnbroker's, rejected its new host. The {team} deny all knowledge. Out: {n}." },
        new EventTemplate { Id = "susp-cigarette", Weight = 2.5, Effect = EventEffect.CigaretteSuspension, Matches = new[] { 1 }, Cooldown = 8,
            PlayerOk = (_, p) => p.Tags.Contains("suspended"),
            Headline = "CAUTION TO THE WIND",
            Body = "{Name} has been handed a one-game suspension after being caught red-handed with a Yellow Beaks behind the Sugarbirds' dugout. A Starch Kola spokesperson reminded fans that nothing refreshes like an ice-cold Starch." },
        new EventTemplate { Id = "susp-brawl", Weight = 1, Effect = EventEffect.Suspension, Matches = new[] { 1, 2 }, Cooldown = 10,
            PlayerOk = (_, p) => p.Tags.Contains("brawler"),
            Headline = "BAD BILL, WORSE NIGHT",
            Body = "{Name} has been suspended for {n} after a bar brawl in {city} left five people injured and a jukebox beyond repair. One witness said Nosseross 'went for me with a bottle of ketchup'." },
        new EventTemplate { Id = "susp-sponsor", Weight = 0.8, Noir = true, Effect = EventEffect.Suspension, Matches = new[] { 1 }, Cooldown = 8,
            Headline = "{SURNAME} BENCHED FOR WRONG LOGO",
            Body = "{Name} has been suspended for {n} after appearing in an advertisement for a rival of {sponsor}. League bylaws are clear: a player's likeness belongs to the sponsor, along with the rest of the player." },
        new EventTemplate { Id = "susp-scan", Weight = 0.6, Noir = true, Effect = EventEffect.Suspension, Matches = new[] { 2 }, Cooldown = 10,
            Headline = "{SURNAME} FAILS SYNCDISK SCREENING",
            Body = "A routine League scan has found an unregistered SyncDisk in {Name}. The player's agent insists the implant is 'purely cosmetic'. Suspended: {n}." },
        new EventTemplate { Id = "form-breakthrough", MaxPerSeason = 2, Weight = 1.5, Effect = EventEffect.FormUp,
            Headline = "{SURNAME} FINDS SOMETHING NEW",
            Body = "{Name} has been staying late at the Boulodrome working on {skill}, and the {team} coaches like what they see." },
        new EventTemplate { Id = "form-fans", Weight = 1, Effect = EventEffect.FormUp,
            Headline = "{SURNAME} SIGNS CARDS IN THE RAIN",
            Body = "{Name} spent two hours outside the Boulodrome signing GarroNex cards for young fans in the rain, long after the floodlights went off. Team-mates say the mood in the {team} camp has never been better." },
        new EventTemplate { Id = "form-upgrade", Weight = 1, Noir = true, Effect = EventEffect.BigFormUp, Cooldown = 8,
            PlayerOk = (_, p) => p.TeamIndex == 1, NewsKey = "proteanRumours", NewsRounds = 2,
            Headline = "{SURNAME} UNVEILS 'LEAGUE-APPROVED' UPGRADE",
            Body = "{Name} has returned from an Elliot Genetics clinic with a reflex SyncDisk the League insists is fully approved. Opponents have asked to see the paperwork." },
        new EventTemplate { Id = "form-slump", Weight = 0.7, Noir = true, Effect = EventEffect.FormDown, Cooldown = 8,
            Headline = "WHAT'S WRONG WITH {SURNAME}?",
            Body = "{Name} hasn't looked the same since a night out down at the docks in {city} that nobody at the {team} will talk about. The coaches call it 'a confidence thing'." },
        new EventTemplate { Id = "form-slump-plain", MaxPerSeason = 2, Weight = 1, Effect = EventEffect.FormDown,
            Headline = "{SURNAME} IN A SLUMP",
            Body = "{Name} is going through a rough patch, and the {team} coaches have been working on {skill} in extra sessions. 'It'll come back,' said a team-mate. 'It always does.'" },
        new EventTemplate { Id = "form-contract", Weight = 0.7, Effect = EventEffect.FormDown, Cooldown = 8,
            Headline = "{SURNAME} SKIPS TRAINING OVER CONTRACT",
            Body = "{Name} failed to report for training as contract talks with {sponsor} stalled. {sponsor} describes the offer as 'generous by any standard currently enforced'." },
        new EventTemplate { Id = "form-face", Weight = 0.8, Effect = EventEffect.FormUp, Cooldown = 6,
            Headline = "{SURNAME} IS THE NEW FACE OF {PRODUCT}",
            Body = "{Name} has been named the new face of {product}. The adverts go up across the city this week; the photographer asked {surname} to smile more." },
        new EventTemplate { Id = "news-protean-rumours", TeamEvent = true, Weight = 1, Effect = EventEffect.News, Cooldown = 10,
            TeamOk = (_, t) => t == 1, NewsKey = "proteanRumours", NewsRounds = 3,
            Headline = "PROTEANS DENY RUMOURS (AGAIN)",
            Body = "A spokesperson for the El-Gen Proteans has once again denied that players are receiving illegal SyncDisk upgrades. 'All of our treatments are League approved,' the spokesperson said, before ending the press conference." },
        new EventTemplate { Id = "news-burglary", Weight = 0.6, Noir = true, Effect = EventEffect.None, Cooldown = 10,
            Headline = "{SURNAME} BURGLED; THIEF TAKES ONE THING",
            Body = "{Name}'s apartment was broken into overnight. The only item missing: a signed GarroNex card of {Name}. Enforcers believe the culprit 'may be a fan'." },
        new EventTemplate { Id = "news-umpire", Weight = 0.8, Effect = EventEffect.None, Cooldown = 10,
            PlayerOk = (_, p) => p.Tags.Contains("fastBoule"),
            Headline = "ANOTHER UMPIRE, ANOTHER ANKLE",
            Body = "An umpire was stretchered off at the Gemsteader Boulodrome after a fast boule from {Name} found an ankle on the way through. The League says it is reviewing umpires' footwear." },
        new EventTemplate { Id = "news-body", TeamEvent = true, Weight = 0.3, Noir = true, Effect = EventEffect.None, Cooldown = 15,
            Headline = "BODY FOUND NEAR BOULODROME",
            Body = "A {team} season-ticket holder was found dead in the Boulodrome parking structure in the early hours. Enforcers have ruled out any connection to the night's result. The League asks fans to celebrate responsibly." },
        new EventTemplate { Id = "news-illegal-book", TeamEvent = true, Weight = 0.5, Noir = true, Effect = EventEffect.None, Cooldown = 12,
            Headline = "ENFORCERS RAID GARRONEX BOOK",
            Body = "Enforcers have shut down an illegal GarroNex book run out of a laundrette in {city}. The seized ledger shows a suspicious number of bets on the {teamfull} to lose. The club calls the timing 'a coincidence'." },
        new EventTemplate { Id = "news-memo", TeamEvent = true, Weight = 0.9, Noir = true, Effect = EventEffect.None, Cooldown = 8,
            TeamOk = (e, t) => e.State.Fixtures.Count(f => f.Played && f.Stage == Stage.Regular) >= 6 && e.Standings()[4].Team == t,
            Headline = "LEAKED MEMO: {SPONSOR} UNIMPRESSED",
            Body = "A leaked {sponsor} memo describes the {teamfull} as 'an under-performing marketing asset' and asks managers to 'explore synergies'. The club insists morale is high." },
        new EventTemplate { Id = "news-seawall", TeamEvent = true, Weight = 0.4, Noir = true, Effect = EventEffect.None, Cooldown = 12,
            Headline = "SEA WALL WORKS CLOSE {TEAM} TRAINING GROUND",
            Body = "Emergency sea wall repairs have closed the {teamfull} training ground for the week. The water was up another few millimetres this month; the team will train in a multi-storey car park." },
        new EventTemplate { Id = "news-floodlights", TeamEvent = true, Weight = 0.6, Effect = EventEffect.None, Cooldown = 12,
            Headline = "BOULODROME GETS NEW FLOODLIGHTS",
            Body = "The Gemsteader Boulodrome has switched on its new floodlights, paid for by Gemsteader and, according to the small print, by a modest surcharge on every bottle. The {team} were the first to train under them." },
    };

    /// <summary>Up to three events per round; half the rate in the playoffs.</summary>
    void RunEvents(Stage stage)
    {
        // Three trials, each at expected/3. Example: 1.5 expected gives 0.5 per trial. At 3 or
        // more every trial fires, so at most three events happen.
        double expected = State.Config.EventsPerRound * (stage == Stage.Regular ? 1 : 0.5);
        // The number of events this round is a binomial count over three trials. With 1.5
        // expected, the chance of a quiet round is 0.5 × 0.5 × 0.5 = 0.125.
        int count = 0;
        // All three trials always draw from _rng, whatever the outcome, so the stream advances by
        // three here every round.
        for (int i = 0; i < 3; i++)
            if (_rng.NextDouble() < expected / 3) count++;
        // Each call re-checks eligibility. A template fired earlier in this round now counts
        // toward its season cap, and if its Cooldown is positive it is on cooldown (0 < Cooldown),
        // so it cannot fire twice in one round.
        for (int i = 0; i < count; i++) FireOne();
    }

    /// <summary>
    /// Measured in global rounds. A template never used is never on cooldown.
    /// </summary>
    bool OnCooldown(EventTemplate t) =>
        State.TemplateLastUsed.TryGetValue(t.Id, out var last) && State.GlobalRound - last < t.Cooldown;

    /// <summary>
    /// Counts the team's starters for which Available is false. Targets compares this with the
    /// reserve count.
    /// </summary>
    int AbsentCount(int team) => Starters(team).Count(p => !Available(p));

    /// <summary>
    /// These are the four effects that take a player out of matches. Targets uses this test to gate
    /// absences, so a new absence effect must be listed here or it could leave a team with more
    /// gaps than reserves.
    /// </summary>
    bool IsAbsence(EventEffect e) =>
        e == EventEffect.Injury || e == EventEffect.SyncInjury || e == EventEffect.Suspension || e == EventEffect.CigaretteSuspension;

    /// <summary>
    /// This and the per-season cap read the article log, which keeps only the last 300 articles.
    /// </summary>
    bool HadStoryThisSeason(EventTemplate t, Player p) =>
        State.Articles.Any(a => a.Season == State.Season && a.Template == t.Id && a.PlayerId == p.Id);

    /// <summary>
    /// Absence events pick only from teams with fewer absent starters than reserves, so
    /// MatchdayTeam always finds a distinct reserve for each gap.
    /// </summary>
    List<Player> Targets(EventTemplate t) => State.Players
        .Where(p => !p.Reserve && Available(p) && t.PlayerOk(this, p) && !HadStoryThisSeason(t, p)
            && (!IsAbsence(t.Effect) || AbsentCount(p.TeamIndex) < State.Config.ReservesPerTeam))
        .ToList();

    void FireOne()
    {
        // A template is eligible when it is off cooldown, has fewer articles this season than its
        // MaxPerSeason, and has a target. For a team event, one of team indexes 0 to 4 must pass
        // TeamOk. For a player event, Targets must be non-empty. Example: inj-hamstring is dropped
        // once three of its articles are logged this season.
        var eligible = Templates.Where(t => !OnCooldown(t)
            && State.Articles.Count(a => a.Season == State.Season && a.Template == t.Id) < t.MaxPerSeason
            && (t.TeamEvent ? Enumerable.Range(0, 5).Any(x => t.TeamOk(this, x)) : Targets(t).Count > 0)).ToList();
        // A round can pass with no event at all.
        if (eligible.Count == 0) return;

        // The draw order is template, target, n, product, then the match report's colour line.
        // Changing it shifts every later draw from a saved stream.
        var tpl = eligible[_rng.Pick(eligible.Select(t => t.Weight).ToArray())];
        // p stays null for team events. The effect switch below dereferences p with !, so every
        // team template must keep News or None as its effect, and all of the current team
        // templates do.
        Player? p = null;
        int team;
        if (tpl.TeamEvent)
        {
            // Nothing changes between the eligibility check and here, so this list is non-empty
            // and the modulo below never divides by zero.
            var teams = Enumerable.Range(0, 5).Where(x => tpl.TeamOk(this, x)).ToList();
            // Picks uniformly among the teams the template accepts.
            team = teams[(int)(_rng.NextU64() % (ulong)teams.Count)];
        }
        else
        {
            // This is recomputed with the same filter the eligibility check used, so it is
            // non-empty. The modulo gives each eligible starter an equal chance, apart from the
            // negligible bias of reducing 64 bits.
            var targets = Targets(tpl);
            p = targets[(int)(_rng.NextU64() % (ulong)targets.Count)];
            // The player's team supplies the {team}, {sponsor} and {teamfull} text and the
            // article's TeamIndex.
            team = p.TeamIndex;
        }

        // Repeated entries weight the draw. Hamstring's { 1, 1, 2, 2, 3 } gives one or two matches
        // with chance 2/5 each and three with 1/5. This draw is made for every template, including
        // ones with no absence.
        int n = tpl.Matches[(int)(_rng.NextU64() % (ulong)tpl.Matches.Length)];
        // skill stays empty unless the effect adjusts a rating, so a {skill} placeholder in any
        // other template fills with nothing.
        string skill = "";
        switch (tpl.Effect)
        {
            // The drawn n becomes the status's MatchesOut, and the {n} text below reports the same
            // number.
            case EventEffect.Injury: Absent(p!, AbsenceKind.Injury, n); break;
            case EventEffect.SyncInjury: Absent(p!, AbsenceKind.SyncInjury, n); break;
            case EventEffect.Suspension: Absent(p!, AbsenceKind.Suspension, n); break;
            // Always one match, overriding the drawn n so the text agrees.
            case EventEffect.CigaretteSuspension: Absent(p!, AbsenceKind.CigaretteSuspension, 1); n = 1; break;
            // Form effects move one rating by +2, +3 or -2 through Adjust, and the phrase it
            // returns fills {skill}.
            case EventEffect.FormUp: skill = Adjust(p!, 2); break;
            case EventEffect.BigFormUp: skill = Adjust(p!, 3); break;
            case EventEffect.FormDown: skill = Adjust(p!, -2); break;
        }

        // NewsKey is set only on form-upgrade and news-protean-rumours, and both use the same key.
        if (tpl.NewsKey != null)
        {
            // Re-firing resets the countdown rather than stacking a second flag.
            State.News.RemoveAll(x => x.Key == tpl.NewsKey);
            // The flag takes the firing template's own NewsRounds, so a form-upgrade can cut a
            // 3-round rumours flag to 2. Commit counts flags down before RunEvents, so a flag set
            // at 2 drops to 1 at the next round end and is removed at the one after.
            State.News.Add(new NewsFlag { Key = tpl.NewsKey, RoundsLeft = tpl.NewsRounds });
        }
        // Example: a Cooldown-8 template fired in global round 20 stays blocked through round 27.
        // It is eligible again in round 28, because 28 - 20 = 8 is not below 8.
        State.TemplateLastUsed[tpl.Id] = State.GlobalRound;
        // Drawn even when the text has no product, so the number of draws stays fixed.
        string product = Products[(int)(_rng.NextU64() % (ulong)Products.Length)];

        // Team events have no player, so player placeholders become empty.
        string Fill(string text) => text
            .Replace("{Name}", p?.Name ?? "").Replace("{name}", p?.Name ?? "")
            .Replace("{SURNAME}", (p?.Surname ?? "").ToUpperInvariant()).Replace("{surname}", p?.Surname ?? "")
            .Replace("{TEAM}", Short(team).ToUpperInvariant()).Replace("{team}", Short(team))
            .Replace("{teamfull}", Roster.FullNames[team])
            .Replace("{SPONSOR}", Roster.Sponsors[team].ToUpperInvariant()).Replace("{sponsor}", Roster.Sponsors[team])
            .Replace("{PRODUCT}", product.ToUpperInvariant()).Replace("{product}", product)
            .Replace("{skill}", skill)
            .Replace("{n}", n == 1 ? "one match" : Words(n) + " matches");

        // AddArticle also applies the event's stock change.
        AddArticle(new Article
        {
            Kind = "event", Template = tpl.Id, PlayerId = p?.Id, TeamIndex = team, Noir = tpl.Noir,
            Headline = Fill(tpl.Headline), Body = Fill(tpl.Body),
        });
    }

    /// <summary>
    /// Overwrites the kind and count rather than adding to them, so the latest absence decides how
    /// long the player is out.
    /// </summary>
    void Absent(Player p, AbsenceKind kind, int matches)
    {
        var status = State.Statuses[p.Id];
        status.Absence = kind;
        // UpdateStatuses takes one off per match the team plays. At zero the kind moves to
        // ReturningFrom and the player is available again.
        status.MatchesOut = matches;
        // A new absence overrides any pending returning note.
        status.ReturningFrom = AbsenceKind.None;
    }

    /// <summary>Shift the rating that matters for the player's position, kept in 35..75.
    /// Returns the skill phrase the article uses.</summary>
    static string Adjust(Player p, int delta)
    {
        // Example: 74 + 2 gives 75, and 36 - 2 gives 35.
        int Clamp(int v) => Math.Max(35, Math.Min(75, v + delta));
        // Only one rating moves, chosen by position: Rouleur changes Lob, Tireur changes Bat, and
        // any other position changes Field. The change persists on the stored player. MarketFor
        // keys its cache on Lob, Bat and Field, so the change reprices that team's fixtures, and
        // RegressRatings pulls starters 40% back towards the roster at season end.
        switch (p.Position)
        {
            case Position.Rouleur:
                p.Lob = Clamp(p.Lob);
                return "a new curve on the lob";
            case Position.Tireur:
                p.Bat = Clamp(p.Bat);
                return "a shorter, flatter swing";
            default:
                p.Field = Clamp(p.Field);
                return "the throw back to the circle";
        }
    }

    /// <summary>
    /// Numbers above four are written as digits.
    /// </summary>
    static string Words(int n) => n switch
    {
        1 => "one",
        2 => "two",
        3 => "three",
        4 => "four",
        _ => n.ToString(),
    };

    /// <summary>
    /// Commit calls this after the tie-break, so under the seed rule f.Winner already names the
    /// higher seed on a drawn playoff match.
    /// </summary>
    Article MatchReport(Fixture f, MatchSetup s)
    {
        int winner = f.Winner;
        // On a draw, winner is -1 or a seed-awarded team. The draw branch never reads loser, so
        // its value there does not matter.
        int loser = winner == f.Team1 ? f.Team2 : f.Team1;
        // The higher score always comes first in the text. Team1 losing 3-5 reads as Team2 beating
        // Team1 5-3.
        int high = Math.Max(f.Score1, f.Score2);
        int low = Math.Min(f.Score1, f.Score2);
        string headline, body;
        if (f.Score1 == f.Score2)
        {
            headline = $"{Short(f.Team1).ToUpperInvariant()} AND {Short(f.Team2).ToUpperInvariant()} SHARE THE SPOILS";
            // Name starts with a lowercase "the", so only the name at the start of the sentence
            // goes through Cap.
            body = $"{Cap(Name(f.Team1))} and {Name(f.Team2)} finished level at {f.Score1}-{f.Score2} at the Gemsteader Boulodrome.";
            // The sentence follows the configured tie-break, not the Winner value. A
            // regular-season draw gets no extra text.
            if (f.Stage != Stage.Regular)
                body += State.Config.TieBreak == PlayoffTieBreak.Replay
                    ? " With a playoff place at stake, the match will be replayed."
                    : " The " + Short(f.Winner) + " go through as the higher seed.";
        }
        else
        {
            // A margin of 1 is EDGE, 4 or more is ROUT, and 2 to 3 is BEAT.
            string verb = high - low == 1 ? "EDGE" : high - low >= 4 ? "ROUT" : "BEAT";
            headline = $"{Short(winner).ToUpperInvariant()} {verb} {Short(loser).ToUpperInvariant()} {high}-{low}";
            body = $"{Cap(Name(winner))} beat {Name(loser)} {high}-{low} at the Gemsteader Boulodrome.";
            // Semi and Final replace the regular body, so the body has one opening sentence. A
            // replay keeps its stage, so a replayed semi gets the semi text.
            if (f.Stage == Stage.Semi)
                body = $"{Cap(Name(winner))} beat {Name(loser)} {high}-{low} in the District Series and go through to the Starch Series.";
            if (f.Stage == Stage.Final)
                body = $"{Cap(Name(winner))} won the Starch Series, beating {Name(loser)} {high}-{low} at the Gemsteader Boulodrome.";
        }

        // A deferred query, enumerated again for each of the six lineup players below.
        var plays = s.Result.Halves.SelectMany(h => h.Plays);
        // Ranked by runs driven in, then runs scored. Players are matched by reference against the
        // lineup objects.
        var top = s.Team1.Players.Concat(s.Team2.Players)
            .Select(p => (player: p,
                rbi: plays.Where(x => ReferenceEquals(x.Striker, p)).Sum(x => x.Scored.Count),
                runs: plays.Sum(x => x.Scored.Count(y => ReferenceEquals(y, p)))))
            .OrderByDescending(x => x.rbi).ThenByDescending(x => x.runs).First();
        // OrderBy is stable, so on equal rbi and runs the earlier player wins, Team1's lineup
        // before Team2's. Five or more RBI print as digits, such as "drove in 5".
        if (top.rbi >= 2) body += $" {top.player.Name} drove in {Words(top.rbi)}.";

        // The absent lists are filled by MatchdayTeam during Prepare, and each absent starter adds
        // one sentence.
        foreach (var p in s.Absent1.Concat(s.Absent2))
            body += " " + p.Name + " sat out; a reserve took the place.";
        // Every report draws once here, and a second draw follows only when a colour line is
        // added.
        if (_rng.NextDouble() < 0.12)
            body += " " + ColourLines[(int)(_rng.NextU64() % (ulong)ColourLines.Length)];

        // TeamIndex is -1 on a draw with no tie-break.
        return new Article { Kind = "match", Template = "match", Headline = headline, Body = body, TeamIndex = winner };
    }

    /// <summary>
    /// Upper-cases only the first character, turning "the ..." into "The ...". An empty string
    /// comes back unchanged.
    /// </summary>
    static string Cap(string s) => s.Length != 0 ? char.ToUpperInvariant(s[0]) + s.Substring(1) : s;

    /// <summary>Log an article for the current season and round; the log keeps the last 300.</summary>
    void AddArticle(Article a)
    {
        // Stamped with the season and round current at logging time.
        a.Season = State.Season;
        // Round is the global round, not the fixture's Round. Commit logs a match report before it
        // increments GlobalRound, so that round's events carry a number one higher.
        a.Round = State.GlobalRound;
        // Appended at the end, so the log stays in logging order and the trim below drops the
        // front.
        State.Articles.Add(a);
        // Runs before the trim, so the stock sees the new article even when the log is full.
        StockFromNews(a);
        // The oldest articles go first.
        if (State.Articles.Count > 300) State.Articles.RemoveRange(0, State.Articles.Count - 300);
    }

    /// <summary>
    /// Callers capitalise this with Cap when it opens a sentence.
    /// </summary>
    public static string Name(int team) => "the " + Roster.FullNames[team];

    /// <summary>
    /// Rebuilds the roster on every call.
    /// </summary>
    public static string Short(int team) => Roster.Build()[team].Name;
}
