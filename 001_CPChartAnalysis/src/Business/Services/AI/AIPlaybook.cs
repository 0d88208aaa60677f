/*
 * Plain data holders for a playbook of lessons, each with a category, content, guidance, a
 * confidence starting at 0.5, and local-time creation stamps.
 */
using System;
using System.Collections.Generic;

namespace CP_ChartAnalysis.Business.Services.AI
{
    public class AIPlaybook
    {
        public List<AIPlaybookLesson> Lessons { get; set; } = new();
        public DateTime LastUpdated { get; set; } = DateTime.Now;
    }

    public class AIPlaybookLesson
    {
        public string Category { get; set; } = string.Empty; // e.g., "Zodiac Exclusions", "Fusion Weighting"
        public string Content { get; set; } = string.Empty;
        public string Guidance { get; set; } = string.Empty;
        public double Confidence { get; set; } = 0.5;
        public DateTime CreatedAt { get; set; } = DateTime.Now;
    }
}
