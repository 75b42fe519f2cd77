/*
 * Turns a ScoreResult into a RecommendationResult with a localized title, summary and ordered list
 * of tips. Build copies the score, grade and pattern, then picks one builder based on the pattern.
 * Each builder asks the localization provider for fixed keys and passes a built-in default text
 * for use when no translation is found. Any pattern value without its own case gets the mixed
 * wording.
 */
using System;
using System.Collections.Generic;

namespace TeamPing.Core
{
    /// <summary>
    /// 점수 결과의 패턴에 따라 현지화된 추천 문구를 생성합니다.
    /// </summary>
    public sealed class RecommendationEngine
    {
        private readonly ILocalizationProvider _loc;

        public RecommendationEngine(ILocalizationProvider localizationProvider)
        {
            // A null provider fails here rather than on the first Build call.
            _loc = localizationProvider ?? throw new ArgumentNullException(dd.ec.A());
        }

        public RecommendationResult Build(ScoreResult score)
        {
            if (score == null)
                throw new ArgumentNullException(dd.ec.a());

            // Title and Summary start empty and Tips starts as a fresh list, so each call returns
            // an independent result for the chosen builder to fill.
            var result = new RecommendationResult
            {
                Score = score.Score,
                Grade = score.Grade,
                Pattern = score.Pattern,
                Title = string.Empty,
                Summary = string.Empty,
                Tips = new List<string>()
            };

            // Tip counts differ by pattern: two for AllExcellent, AllGood, PingUnstable and the
            // mixed case, three for PcPoor and NetPoor, and ten for AllPoor.
            switch (score.Pattern)
            {
                case RecommendationPattern.AllExcellent:
                    BuildAllExcellent(score, result);
                    break;
                case RecommendationPattern.AllGood:
                    BuildAllGood(score, result);
                    break;
                case RecommendationPattern.PcPoor:
                    BuildPcPoor(score, result);
                    break;
                case RecommendationPattern.NetPoor:
                    BuildNetPoor(score, result);
                    break;
                case RecommendationPattern.PingUnstable:
                    BuildPingUnstable(score, result);
                    break;
                case RecommendationPattern.AllPoor:
                    BuildAllPoor(score, result);
                    break;
                // Catches every pattern not listed above, so every result passes through some
                // builder.
                default:
                    BuildMixed(score, result);
                    break;
            }

            return result;
        }

        private void BuildAllExcellent(ScoreResult s, RecommendationResult r)
        {
            // Each GetString call pairs a key with its default text; with
            // MultiLanguageLocalizationProvider, the default is used only when the selected
            // language and both fallback languages lack the key.
            r.Title = _loc.GetString(dd.ec.B(), dd.ec.b());
            r.Summary = _loc.GetString(dd.ec.C(), dd.ec.c());
            r.Tips.Add(_loc.GetString(dd.ec.D(), dd.ec.d()));
            r.Tips.Add(_loc.GetString(dd.ec.E(), dd.ec.e()));
        }

        private void BuildAllGood(ScoreResult s, RecommendationResult r)
        {
            r.Title = _loc.GetString(dd.ec.F(), dd.ec.f());
            r.Summary = _loc.GetString(dd.ec.G(), dd.ec.g());
            r.Tips.Add(_loc.GetString(dd.ec.H(), dd.ec.h()));
            r.Tips.Add(_loc.GetString(dd.ec.I(), dd.ec.i()));
        }

        private void BuildPcPoor(ScoreResult s, RecommendationResult r)
        {
            r.Title = _loc.GetString(dd.ec.J(), dd.ec.j());
            r.Summary = _loc.GetString(dd.ec.K(), dd.ec.k());
            // Tips are appended in call order, which is the order in which they appear in the
            // list.
            r.Tips.Add(_loc.GetString(dd.ec.L(), dd.ec.l()));
            r.Tips.Add(_loc.GetString(dd.ec.M(), dd.ec.m()));
            r.Tips.Add(_loc.GetString(dd.ec.N(), dd.ec.n()));
        }

        private void BuildNetPoor(ScoreResult s, RecommendationResult r)
        {
            r.Title = _loc.GetString(dd.ec.O(), dd.ec.o());
            r.Summary = _loc.GetString(dd.ec.P(), dd.ec.p());
            r.Tips.Add(_loc.GetString(dd.ec.Q(), dd.ec.q()));
            r.Tips.Add(_loc.GetString(dd.ec.R(), dd.ec.r()));
            r.Tips.Add(_loc.GetString(dd.ec.S(), dd.ec.s()));
        }

        private void BuildPingUnstable(ScoreResult s, RecommendationResult r)
        {
            r.Title = _loc.GetString(dd.ec.T(), dd.ec.t());
            r.Summary = _loc.GetString(dd.ec.U(), dd.ec.u());
            r.Tips.Add(_loc.GetString(dd.ec.V(), dd.ec.v()));
            r.Tips.Add(_loc.GetString(dd.ec.W(), dd.ec.w()));
        }

        private void BuildAllPoor(ScoreResult s, RecommendationResult r)
        {
            // The largest set, with ten tips added in this fixed order.
            r.Title = _loc.GetString(dd.ec.X(), dd.ec.x());
            r.Summary = _loc.GetString(dd.ec.Y(), dd.ec.y());
            r.Tips.Add(_loc.GetString(dd.ec.Z(), dd.ec.z()));
            r.Tips.Add(_loc.GetString(dd.ec.aA(), dd.ec.aa()));
            r.Tips.Add(_loc.GetString(dd.ec.aB(), dd.ec.ab()));
            r.Tips.Add(_loc.GetString(dd.ec.aC(), dd.ec.ac()));
            r.Tips.Add(_loc.GetString(dd.ec.aD(), dd.ec.ad()));
            r.Tips.Add(_loc.GetString(dd.ec.aE(), dd.ec.ae()));
            r.Tips.Add(_loc.GetString(dd.ec.aF(), dd.ec.af()));
            r.Tips.Add(_loc.GetString(dd.ec.aG(), dd.ec.ag()));
            r.Tips.Add(_loc.GetString(dd.ec.aH(), dd.ec.ah()));
            r.Tips.Add(_loc.GetString(dd.ec.aI(), dd.ec.ai()));
        }

        private void BuildMixed(ScoreResult s, RecommendationResult r)
        {
            r.Title = _loc.GetString(dd.ec.aJ(), dd.ec.aj());
            r.Summary = _loc.GetString(dd.ec.aK(), dd.ec.ak());
            r.Tips.Add(_loc.GetString(dd.ec.aL(), dd.ec.al()));
            r.Tips.Add(_loc.GetString(dd.ec.aM(), dd.ec.am()));
        }
    }

    /// <summary>
    /// Result holder whose Score, Grade and Pattern are copied from the ScoreResult, while
    /// RecommendationEngine fills the text fields.
    /// </summary>
    public sealed class RecommendationResult
    {
        public int Score { get; set; }
        public ScoreGrade Grade { get; set; }
        public RecommendationPattern Pattern { get; set; }
        public string Title { get; set; } = string.Empty;
        public string Summary { get; set; } = string.Empty;
        public List<string> Tips { get; set; } = new();
    }
}
