/*
 * Defines the card model, the card catalogue, pack generation, reward application and per-save
 * persistence. The catalogue is built once during static initialisation from a fixed list plus
 * five-tier families, and Owned holds references to those same Card objects, repeated once per
 * stack. MakeBoonOffer and MakeCurseOffer pick candidates that pass Offerable against Owned. The
 * chosen card goes to ApplyCard, which every peer runs to update Owned, while only the host grants
 * items, credits and quota changes and then saves. Save and Load write card ids, unlocked moons,
 * the curse skip flag, rerolls and the bailout flag through ES3 into the current save file, on the
 * host only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Unity.Netcode;
using UnityEngine.SceneManagement;

namespace RENLELIO.Gift
{
    public class Card
    {
        /// <summary>
        /// Every field defaults to zero, null or false, so a card only affects what its initializer
        /// sets, and Sum can add a field across all owned cards without checks.
        /// </summary>
        public string Id, Name, Desc;
        public string Category = "기타";
        public Rarity Rarity;
        /// <summary>
        /// With Stack set, a card may be owned several times up to MaxStack, and MaxStack of zero
        /// or less means no cap. Without Stack it can be owned once.
        /// </summary>
        public bool Curse, Plague, Stack;
        public float Sell, StaminaRegen, BatteryDrain, DamageTaken, Speed, Quota;
        public float FallDamage, Jump, Climb;
        public int InsidePower, OutsidePower, Credits, ShovelForce, KnifeForce, Rerolls;
        /// <summary>
        /// Gives "무한" only for a stackable card with no positive cap, such as the fixed weapon
        /// cards that set Stack but leave MaxStack at 0.
        /// </summary>
        public string Kind => Stack && MaxStack <= 0 ? "무한" : "일반";
        public bool ThrowHit, CalmRegen, Special;
        public int ShopItems;
        public bool SecondWind, LizardKillable, LightsOut, MapOff, Mimic;
        public string Moon;
        public int MaxStack, ExtraChoice;
        public string EnemyName;
        public int EnemyHp, CreditLoss;
        public float EnemyDamage, EnemySpeed, EnemySight, EnemyWeight, TimeSpeed, ScrapValue, ScrapAmount;
        public bool UnlockEnemy;
        public string Weather;          // 날씨 이름 (SelectableLevel)
        public float WeatherChance;     // 추가 비율
        public float ClearChance;       // 맑은 날씨 비율
        public string[] GiveItems;      // 지급 아이템
        /// <summary>
        /// Offerable compares this against the Id of every owned card, so b_ammo is only offered
        /// once b_ggun is owned.
        /// </summary>
        public string Requires;         // 이 카드 필요 카드 Id
        /// <summary>
        /// A null value means there is no extra condition, because Offerable only calls it when it
        /// is set.
        /// </summary>
        public Func<bool> Available;    // 추가 조건
    }

    [BepInPlugin("renlelio.gift", "RalmeNo", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Assigned in Awake, so it is null until the plugin component has woken.
        /// </summary>
        public static Plugin I;
        public static ManualLogSource Log;
        public const string Version = "V1.0";
        public static float PlagueChance = 0.25f;   // 저주 2장 나올 때 역병 25%
        /// <summary>
        /// The index is the rarity value, and the weights add up to 100, so each weight is a
        /// percentage chance in RollRarity.
        /// </summary>
        public static readonly float[] RarityWeight = { 50, 25, 14, 8, 3 };

        /// <summary>
        /// Cards marked Special are never returned by Offerable, so x_bail and x_fire never appear
        /// in a random pack.
        /// </summary>
        public static readonly List<Card> All = new List<Card>
        {
            new Card{Id="b_lizard",Category="전투",Rarity=Rarity.고급,Name="도마뱀 사냥꾼",Desc="포자 도마뱀의 무적 해제",LizardKillable=true},
            new Card{Id="b_calm",Category="생존",Rarity=Rarity.희귀,Name="고요한 호흡",Desc="몬스터가 안 보일 때 체력 회복",CalmRegen=true},
            new Card{Id="b_throw",Category="전투",Rarity=Rarity.희귀,Name="투척 훈련",Desc="던진 아이템이 맞은 적에게 피해",ThrowHit=true},
            new Card{Id="x_bail",Category="구제",Rarity=Rarity.전설,Name="구제 요청",Desc="역병을 받고 같은 할당량으로 기한을 한 번 더 받음",Special=true},
            new Card{Id="x_fire",Category="구제",Rarity=Rarity.일반,Name="해고 수락",Desc="런 종료",Special=true},
            new Card{Id="b_gshovel",Category="무기 지급",Rarity=Rarity.일반,Name="공구함",Desc="함선에 삽 1개 지급",GiveItems=new[]{"Shovel"},Stack=true},
            new Card{Id="b_gsign",Category="무기 지급",Rarity=Rarity.일반,Name="철거된 표지판",Desc="함선에 정지 표지판 1개 지급",GiveItems=new[]{"Stop sign"},Stack=true},
            new Card{Id="b_gknife",Category="무기 지급",Rarity=Rarity.희귀,Name="주방 습격",Desc="함선에 식칼 1개 지급",GiveItems=new[]{"Kitchen knife"},Stack=true},
            new Card{Id="b_ggun",Category="무기 지급",Rarity=Rarity.서사,Name="무기고 열쇠",Desc="함선에 산탄총 1정과 탄약 2발 지급",GiveItems=new[]{"Shotgun","Ammo","Ammo"}},
            new Card{Id="b_ammo",Category="무기 강화",Rarity=Rarity.고급,Name="탄약 상자",Desc="함선에 탄약 4발 지급",GiveItems=new[]{"Ammo","Ammo","Ammo","Ammo"},Stack=true,Requires="b_ggun"},
            new Card{Id="b_knife2",Category="무기 강화",Rarity=Rarity.서사,Name="숫돌",Desc="식칼 피해 +2",KnifeForce=2,Stack=true,Requires="b_gknife"},
            new Card{Id="b_breath",Category="생존",Rarity=Rarity.전설,Name="두 번째 숨",Desc="출격마다 치명상 1회 버팀",SecondWind=true},
        };

        /// <summary>
        /// Gives the suffix for tiers 0 to 4 of a family name.
        /// </summary>
        static readonly string[] Roman = { "Ⅰ","Ⅱ","Ⅲ","Ⅳ","Ⅴ" };
        /// <summary>
        /// Adds five tiers of one effect to All. Tier i gets Rarity i, value vals[i] and, by
        /// default, MaxStack 5-i. For example, the third f_spd tier gets Id "f_spd3", the name
        /// suffix Ⅲ, rarity 2, MaxStack 3 and Speed 0.08. A plague card is always a curse too.
        /// </summary>
        public static void Family(string id,string cat,string name,string fmt,float[] vals,Action<Card,float> set,bool curse=false,bool plague=false,int[] maxStack=null)
        {
            for (int i = 0; i < 5; i++)
            {
                var c = new Card { Id = id + (i + 1), Category=cat, Name = name + " " + Roman[i],
                    Desc = string.Format(fmt, vals[i]), Rarity = (Rarity)i, Curse = curse || plague, Plague = plague, Stack = true, MaxStack = maxStack != null ? maxStack[i] : (5-i) };
                set(c, vals[i]);
                All.Add(c);
            }
        }
        /// <summary>
        /// Field initializers run before this body, so All already holds the fixed cards when the
        /// families are appended.
        /// </summary>
        static Plugin()
        {
            // MaxStack 2 limits the extra choices to two, so ChoiceCount is at most 5.
            All.Add(new Card { Id="b_wide",Category="운",Rarity=Rarity.희귀,Name="넓은 시야",Desc="재능·저주 선택지 +1",ExtraChoice=1,Stack=true,MaxStack=2});
            Family("f_spd","이동","가벼운 발","이동 속도 +{0}%", new float[]{3,5,8,12,18}, (c,v)=>c.Speed=v/100f);
            Family("f_stm","생존","강철 폐","스태미나 회복 +{0}%", new float[]{10,15,25,35,50}, (c,v)=>c.StaminaRegen=v/100f);
            Family("f_bat","장비","절전 회로","배터리 소모 -{0}%", new float[]{8,12,18,25,35}, (c,v)=>c.BatteryDrain=-v/100f);
            Family("f_arm","생존","두꺼운 피부","받는 피해 -{0}%", new float[]{4,6,9,13,20}, (c,v)=>c.DamageTaken=-v/100f);
            Family("f_fal","생존","낙법","낙하 피해 -{0}%", new float[]{10,20,30,45,60}, (c,v)=>c.FallDamage=-v/100f);
            Family("f_jmp","이동","도약","점프력 +{0}%", new float[]{4,6,9,13,18}, (c,v)=>c.Jump=v/100f);
            Family("f_clb","이동","사다리 달인","사다리 오르는 속도 +{0}%", new float[]{10,15,25,35,50}, (c,v)=>c.Climb=v/100f);
            Family("f_sel","경제","흥정꾼","회사 매입가 +{0}%", new float[]{2,3,5,8,12}, (c,v)=>c.Sell=v/100f);
            Family("f_val","고철","감정사","고철 가치 +{0}%", new float[]{3,5,8,12,18}, (c,v)=>c.ScrapValue=v/100f);
            Family("f_amt","고철","풍작","시설 안 고철 수 +{0}%", new float[]{4,6,10,15,22}, (c,v)=>c.ScrapAmount=v/100f);
            Family("f_tim","시간","느긋한 태양","행성의 하루가 {0}% 느리게 흐름", new float[]{3,5,8,12,18}, (c,v)=>c.TimeSpeed=-v/100f);
            Family("f_csh","경제","성과급","크레딧 +{0}", new float[]{40,80,150,250,400}, (c,v)=>c.Credits=(int)v);
            Family("f_quo","할당량","회계 조작","현재 할당량 -{0}%", new float[]{2,4,6,9,13}, (c,v)=>c.Quota=-v/100f);
            Family("f_shv","무기","삽 숙련","삽·표지판 피해 +{0}", new float[]{1,1,2,2,3}, (c,v)=>c.ShovelForce=(int)v);
            Family("f_knf","무기","칼잡이","식칼 피해 +{0}", new float[]{1,1,2,2,3}, (c,v)=>c.KnifeForce=(int)v);
            Family("f_rrl","운","두 번째 기회","리롤 +{0}", new float[]{1,1,2,3,4}, (c,v)=>c.Rerolls=(int)v);
            Family("f_sup","보급","보급품","상점 아이템 {0}개 무료 배송", new float[]{1,2,3,4,6}, (c,v)=>c.ShopItems=(int)v);
            Family("f_icp","몬스터","봉쇄 작전","실내 몬스터 한도 -{0}", new float[]{1,1,2,3,4}, (c,v)=>c.InsidePower=-(int)v);
            Family("f_clr","날씨","기상 위성","행성이 {0}% 확률로 맑은 날씨", new float[]{10,15,20,30,40}, (c,v)=>c.ClearChance=v/100f);
            Family("f_ocp","몬스터","외곽 경비","실외 몬스터 한도 -{0}", new float[]{1,1,2,3,4}, (c,v)=>c.OutsidePower=-(int)v);
        }

        /// <summary>
        /// Holds shared Card references, and a stacked card appears once per copy. Offerable counts
        /// copies by reference equality.
        /// </summary>
        public static readonly List<Card> Owned = new List<Card>();
        public static readonly List<string> UnlockedMoons = new List<string>();
        /// <summary>
        /// SecondWindUsed is not written by Save, so only the skip flag and the bailout flag
        /// survive reloading.
        /// </summary>
        public static bool SecondWindUsed, SkipNextCurse, BailoutUsed;
        public static int Rerolls = StartRerolls;
        public const int StartRerolls = 1;

        // 보유 카드 합계 캐시 (UI에서 매 프레임 호출하므로)
        static readonly Dictionary<Func<Card,float>,float> sumCache = new Dictionary<Func<Card,float>,float>();
        /// <summary>
        /// Starts at -1 so that the first call clears the empty cache and records a real version.
        /// </summary>
        static int sumVersion = -1;
        /// <summary>
        /// Caches each total by delegate instance until the version changes. The version hashes
        /// the owned count and every owned card in order, so adding, removing or replacing a card
        /// resets it. A lambda written at the call site may be a new delegate on each call, and
        /// then it never hits the cache.
        /// </summary>
        public static float Sum(Func<Card,float> f)
        {
            int v = Owned.Aggregate(Owned.Count, (h, c) => h * 397 + c.GetHashCode());
            if (v != sumVersion) { sumCache.Clear(); sumVersion = v; }
            if (sumCache.TryGetValue(f, out float cached)) return cached;
            float t = 0; foreach (var c in Owned) t += f(c); sumCache[f] = t; return t;
        }
        public static bool Has(Func<Card,bool> f) => Owned.Any(f);
        public static Card ById(string id) => All.FirstOrDefault(x => x.Id == id);

        /// <summary>
        /// Patches each type with a HarmonyPatch attribute separately, so a type that fails to
        /// patch is logged and skipped while the rest still load.
        /// </summary>
        void Awake()
        {
            I = this; Log = Logger;
            var h = new Harmony("renlelio.gift");
            foreach (var t in typeof(Plugin).Assembly.GetTypes())
            {
                if (t.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0) continue;
                try { h.CreateClassProcessor(t).Patch(); }
                catch (Exception e) { Log.LogWarning("patch " + t.Name + " skipped: " + e.Message); }
            }
            gameObject.AddComponent<VoteUI>();
            Log.LogInfo("RalmeNo loaded");
        }

        /// ———— 팩 만들기 ————
        public static bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
        /// <summary>
        /// Walks the weights while subtracting them. For example, v=80 becomes 30 after tier 0 and
        /// 5 after tier 1, and 5 is below 14, so the result is tier 2. If v lands on the total, the
        /// loop finds nothing and the fallback is used.
        /// </summary>
        static Rarity RollRarity()
        {
            float v = UnityEngine.Random.value * RarityWeight.Sum();
            for (int i = 0; i < RarityWeight.Length; i++)
            {
                if (v < RarityWeight[i]) return (Rarity)i;
                v -= RarityWeight[i];
            }
            return Rarity.일반;
        }
        /// <summary>
        /// Rejects a card that is special, capped, already owned when not stackable, blocked by
        /// Available, or missing its required card.
        /// </summary>
        static bool Offerable(Card c)
        {
            if (c.Special) return false;
            if (c.Stack ? (c.MaxStack > 0 && Owned.Count(o=>o==c) >= c.MaxStack) : Owned.Contains(c)) return false;
            if (c.Available != null && !c.Available()) return false;
            if (c.Requires != null && !Owned.Any(o=>o.Id==c.Requires)) return false;
            return true;
        }

        /// <summary>
        /// Adds the ExtraChoice of every owned card to the base of 3.
        /// </summary>
        public static int ChoiceCount => 3 + (int)Sum(c=>c.ExtraChoice);
        /// <summary>
        /// Rolls a rarity for each slot, then steps down one tier at a time until some tier has an
        /// offerable boon not yet picked. The loop stops as soon as this slot is filled, so a
        /// tier-3 roll with an empty tier-3 pool tries tier 2 next.
        /// </summary>
        public static List<Card> MakeBoonOffer()
        {
            var picked = new List<Card>();
            for (int i = 0; i < ChoiceCount; i++)
            {
                var r = RollRarity();
                for (int k = (int)r; k >= 0 && picked.Count == i; k--)
                {
                    var pool = All.Where(c=>!c.Curse && (int)c.Rarity==k && Offerable(c) && !picked.Contains(c)).ToList();
                    if (pool.Count > 0) picked.Add(pool[UnityEngine.Random.Range(0,pool.Count)]);
                }
            }
            return picked;
        }
        // 저주 선택지도 선택지 수가 늘어나듯 늘린다.
        public static List<Card> MakeCurseOffer()
        {
            var picked = new List<Card>();
            for (int i = 0; i < ChoiceCount; i++)
                for (int t = 0; t < 10; t++) { var c = PickCurse(false); if (c != null && !picked.Contains(c)) { picked.Add(c); break; } }
            return picked;
        }
        /// <summary>
        /// Draws from the plague or plain curse pool according to PlagueChance, then falls back to
        /// any offerable curse if that pool is empty. It returns null when no curse can be offered.
        /// </summary>
        public static Card PickCurse(bool forcePlague=false)
        {
            bool plague = forcePlague || UnityEngine.Random.value < PlagueChance;
            var pool = All.Where(c=>c.Curse && c.Plague==plague && Offerable(c)).ToList();
            if (pool.Count == 0) pool = All.Where(c=>c.Curse && Offerable(c)).ToList();
            return pool.Count>0 ? pool[UnityEngine.Random.Range(0,pool.Count)] : null;
        }
        // 보상 제공(서버에서만 실제 적용한다). 카드에 따라 함선에 물건도 놓음.
        public static void ApplyCard(Card c, bool host)
        {   // ———— 채택 결과 적용 ————
            // Runs on every peer, so Owned, the moon list and rerolls stay the same on all of
            // them, while the grants below happen on the host alone.
            Owned.Add(c);
            // A plain curse sets the flag back to false, so only the latest curse taken decides
            // whether the next curse is skipped.
            if (c.Curse) SkipNextCurse = c.Plague;
            if (c.Moon != null && !UnlockedMoons.Contains(c.Moon))
            {
                UnlockedMoons.Add(c.Moon); Moons.Apply();
            }
            Rerolls += c.Rerolls;

            if (host)
            {
                if (c.ShopItems > 0) Shop.Grant(c.ShopItems);
                if (c.Credits != 0) Shop.AddCredits(c.Credits);
                if (c.GiveItems != null) foreach (var item in c.GiveItems) Shop.Give(item);
                // 할당량: 현재 건 것에서 %만큼
                if (c.Quota != 0 && TimeOfDay.Instance != null)
                {
                    // Scales the quota as it stands now, so repeated cards compound. For example,
                    // 130 with -0.06 becomes 122.2, which rounds to 122.
                    TimeOfDay.Instance.profitQuota = Mathf.RoundToInt(TimeOfDay.Instance.profitQuota * (1f + c.Quota));
                    // Sends the new quota to the clients, because the change above only happens on
                    // the host.
                    TimeOfDay.Instance.SyncNewProfitQuotaClientRpc(TimeOfDay.Instance.profitQuota, 0, TimeOfDay.Instance.timesFulfilledQuota);
                }
                Save();
            }
        }

        // ———— 저장/불러오기: 세이브 파일 하나당 한 벌만 ————
        public static string IdString => string.Join(",", Owned.Select(c=>c.Id));
        /// <summary>
        /// Unknown or empty ids are skipped because ById returns null for them. Repeated ids are
        /// kept, which restores stacks. Rerolls and the bailout flag are not touched here, so Load
        /// sets them afterwards.
        /// </summary>
        public static void SetFromIds(string ids, string moons, bool skip)
        {
            Owned.Clear();
            foreach (var id in (ids??"").Split(','))
            {
                var c = ById(id);
                if (c != null) Owned.Add(c);
            }
            UnlockedMoons.Clear();
            UnlockedMoons.AddRange((moons??"").Split(',').Where(s=>s.Length>0));
            SkipNextCurse = skip;
            Moons.Apply();
        }
        /// <summary>
        /// Each key is stored in the current save file, so every save slot keeps its own set of
        /// cards.
        /// </summary>
        const string SaveKey = "RalmeNo_Ids", SkipKey = "RalmeNo_SkipCurse", MoonKey = "RalmeNo_Moons", RerollKey = "RalmeNo_Rerolls", BailKey = "RalmeNo_Bailout";
        /// <summary>
        /// Null when no save file is active, and then Save and Load do nothing.
        /// </summary>
        static string File => GameNetworkManager.Instance?.currentSaveFileName;

        public static void Save()
        {
            if (!IsHost || File == null) return;
            ES3.Save(SaveKey, IdString, File);
            ES3.Save(SkipKey, SkipNextCurse, File);
            ES3.Save(MoonKey, string.Join(",",UnlockedMoons), File);
            ES3.Save(RerollKey, Rerolls, File);
            ES3.Save(BailKey, BailoutUsed, File);
        }
        public static void Load()
        {
            if (!IsHost || File == null) return;
            // Each load supplies a default, so a save without these keys starts with no cards, no
            // moons, no skip flag, StartRerolls rerolls and no bailout.
            SetFromIds(ES3.Load(SaveKey,File,""), ES3.Load(MoonKey,File,""), ES3.Load(SkipKey,File,false));
            Rerolls = ES3.Load(RerollKey, File, StartRerolls);
            BailoutUsed = ES3.Load(BailKey, File, false);
        }
        /// <summary>
        /// Clears the state before calling Save, so the save file on the host is overwritten with
        /// an empty run before the state is sent out.
        /// </summary>
        public static void ResetRun()
        {   // 런 종료: 보유 효과를 비우고 저장도 비운다
            Owned.Clear(); UnlockedMoons.Clear();
            SkipNextCurse = false; BailoutUsed = false; Rerolls = StartRerolls;
            Moons.Apply(); Save();
            Net.SendState(null);
        }
    }
}
