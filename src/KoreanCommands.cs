/*
 * Translates Korean terminal words into the English commands that the vanilla terminal parses. A
 * Harmony prefix runs before Terminal.ParsePlayerSentence and takes only the text the player typed
 * since the last prompt. It swaps every mapped word and writes the result back with its new
 * length, so the game's parser then reads plain English.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace RENLELIO.Gift
{
    // ------------------------------------------------------------------
    // 한글 명령어
    //
    // 바닐라 터미널은 영어 단어만 알아듣는다
    // 그래서 판정 직전에 입력된 단어를 하나씩 바닐라 단어로 바꿔 넘긴다
    // ------------------------------------------------------------------
    [HarmonyPatch(typeof(Terminal), "ParsePlayerSentence")]
    internal static class KoreanCommands
    {
        /// <summary>
        /// Keys match only whole words after trimming, never parts of words. A value may contain a
        /// space, so one Korean word can become two English words, as 모니터 becomes view monitor.
        /// </summary>
        static readonly Dictionary<string, string> Map = new Dictionary<string, string>
        {
            { "위성","moons" }, { "행성","moons" }, { "달","moons" },
            { "상점","store" }, { "가게","store" },
            { "도감","bestiary" }, { "몬스터","bestiary" },
            { "저장고","storage" }, { "보관","storage" }, { "기타","other" },
            { "스캔","scan" }, { "도움","help" }, { "도움말","help" },
            { "확인","confirm" }, { "예","confirm" }, { "네","confirm" },
            { "취소","deny" }, { "아니","deny" }, { "아니오","deny" },
            { "정보","info" }, { "이동","route" }, { "경로","route" },
            { "구매","buy" }, { "사기","buy" },
            { "전송","transmit" }, { "모니터","view monitor" }, { "회사","company" },
            { "날씨","weather" }, { "로그","sigurd" }, { "전환","switch" }, { "핑","ping" }
        };

        static void Prefix(Terminal __instance)
        {
            // Any exception is swallowed, which leaves the input as typed and lets the vanilla
            // parse go ahead.
            try
            {
                string text = __instance.screenText.text;
                int n = __instance.textAdded;
                // textAdded counts the typed characters at the end of screenText. Zero, or a count
                // longer than the text, leaves nothing to rewrite.
                if (n <= 0 || n > text.Length) return;
                string[] w = text.Substring(text.Length - n).Split(' ');
                bool hit = false;
                for (int i = 0; i < w.Length; i++)
                    if (Map.TryGetValue(w[i].Trim(), out var v)) { w[i] = v; hit = true; }
                if (!hit) return;
                string joined = string.Join(" ", w);
                __instance.screenText.text = text.Substring(0, text.Length - n) + joined;
                // The count must follow the translation because the length changes. For example, 달
                // is 1 character and moons is 5, so textAdded goes from 1 to 5 and still covers
                // exactly the new words.
                __instance.textAdded = joined.Length;
            }
            catch { }
        }
    }
}
