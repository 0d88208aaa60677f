/*
 * Console check of the ball-to-zodiac mapping. It initializes the zodiac service and prints which
 * mapping mode is expected for the current time against a fixed cutoff. It then prints the service
 * and helper results side by side for sample balls, and counts how many of balls 01 to 49 the
 * helper assigns to each name. Any exception is printed, and the closing line is written either
 * way.
 */
using System;
using System.Collections.Generic;
using CP_ChartAnalysis.Business.Services;
using CP_ChartAnalysis.Business.Helpers;

namespace CP_ChartAnalysis.Diagnostics
{
    public class ZodiacDiagnostic
    {
        public static void Run()
        {
            Console.WriteLine("=== 生肖映射诊断开始 ===");
            try
            {
                Console.WriteLine("Initializing ZodiacService...");
                ZodiacCalculationService.Instance.Initialize();

                Console.WriteLine($"Current System Time: {DateTime.Now}");
                bool isAfterCutoff = DateTime.Now >= new DateTime(2026, 2, 14);
                Console.WriteLine($"Is After Cutoff (2026-02-14)? {isAfterCutoff}");

                Console.WriteLine($"Expected Mode: {(isAfterCutoff ? "Horse (1=Ma)" : "Snake (1=She)")}");

                Console.WriteLine("\n--- Mapping Dump (Sample) ---");
                var samples = new[] { 1, 2, 10, 12, 13, 22, 25, 37, 49 };
                foreach (var num in samples)
                {
                    // D2 formatting turns 1 into 01, the same text passed to both lookups.
                    string ball = num.ToString("D2");
                    string serviceResult = ZodiacCalculationService.Instance.RunGetZodiacSync(ball);
                    string helperResult = ZodiacMappingHelper.GetZodiac(ball);
                    Console.WriteLine($"Ball {ball}: Service='{serviceResult}', Helper='{helperResult}'");
                }

                Console.WriteLine("\n--- Monotony Check (1-49) ---");
                var counts = new Dictionary<string, int>();
                for (int i = 1; i <= 49; i++)
                {
                    string ball = i.ToString("D2");
                    string zodiac = ZodiacMappingHelper.GetZodiac(ball);
                    if (!counts.ContainsKey(zodiac)) counts[zodiac] = 0;
                    counts[zodiac]++;
                }

                foreach (var kv in counts)
                {
                    Console.WriteLine($"{kv.Key}: {kv.Value}");
                }

                // Only the number of distinct names is checked, so 12 names pass however unevenly
                // the 49 balls fall. An extra label, such as an unknown result, counts as a
                // further name.
                if (counts.Count < 12)
                {
                    Console.WriteLine("!!! WARNING: Fewer than 12 zodiacs found !!!");
                }
                else
                {
                    Console.WriteLine("Check OK: 12 zodiacs distributed.");
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine($"ERROR: {ex}");
            }
            Console.WriteLine("=== 诊断结束 ===");
        }
    }
}
