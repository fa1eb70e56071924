/*
 * Serializable types mirror two JSON shapes: a milestone catalog loaded once from a Resources text
 * asset, and an optional local file of feedback links. The content class finds a milestone's stage
 * text, and picks its feedback URL, letting the local file override the milestone's own. It also
 * maps milestone status to a label, decides whether submission is allowed, and returns fixed help
 * strings. Milestones are matched by contentKey when set, otherwise by id.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace TickTerminalBench
{
    [Serializable] public sealed class TestingStageText { public string language,goal,completionCriteria;public string[]tasks;}
    [Serializable] public sealed class TestingStageDefinition { public string id,title;public TestingStageText[]translations;
        /// <summary>
        /// Picks the exact language, then "ru", then the first translation; returns null when
        /// translations is null or empty.
        /// </summary>
        public TestingStageText Text(string language){TestingStageText[]t=translations;var requested=t?.FirstOrDefault(x=>x.language==language);var fallback=requested??t?.FirstOrDefault(x=>x.language=="ru")??t?.FirstOrDefault();return fallback;}}
    [Serializable] public sealed class TestingStageCatalog { public TestingStageDefinition[]stages;}
    [Serializable] public sealed class TestingStageLink { public string id,language,feedbackUrl; }
    [Serializable] public sealed class TestingStageLinks { public TestingStageLink[]stages; }
    public static class TestingStageContent
    {
        public static string ConfigPath
        { get{return Path.Combine(TrainingSession.StorageRoot,"testing_stage_config.json");}}
        private static TestingStageCatalog catalog;
        public static TestingStageDefinition Find(TestingMilestone milestone)
        {if(catalog==null)catalog=JsonUtility.FromJson<TestingStageCatalog>(Resources.Load<TextAsset>("Testing/Milestones").text);
            return Array.Find(catalog.stages,s=>s.id==(milestone.contentKey??milestone.id));}
        public static string FeedbackUrl(TestingMilestone milestone,string language,out string error)
        {error=null;try{string url=milestone.feedbackUrl;
            // The config file is read on every call. A config entry for the exact language wins
            // over one with no language.
            if(File.Exists(ConfigPath)){var config=JsonUtility.FromJson<TestingStageLinks>(File.ReadAllText(ConfigPath));string id=milestone.contentKey??milestone.id;
                var candidate=config?.stages?.FirstOrDefault(s=>s.id==id&&s.language==language)??config?.stages?.FirstOrDefault(s=>s.id==id&&string.IsNullOrEmpty(s.language));
                // A matching entry replaces the milestone's URL even when its own URL then fails
                // validation, which yields null.
                if(candidate!=null)url=candidate.feedbackUrl;}
            // Any read or parse failure returns null with an error message instead of throwing.
            return SafeUrl(url);}catch(Exception){error="Feedback configuration could not be loaded.";return null;}}
        public static string SafeUrl(string url)
        {Uri uri;
            // Accepts only absolute https addresses that have a host and carry no user info, and
            // returns the normalized form; anything else gives null.
            return Uri.TryCreate(url,UriKind.Absolute,out uri)&&uri.Scheme=="https"&&!string.IsNullOrEmpty(uri.Host)&&string.IsNullOrEmpty(uri.UserInfo)?uri.AbsoluteUri:null;}
        public static bool CanSubmit(TestingSnapshot p,TestingMilestone m)
        { return p!=null&&m!=null&&p.Allows("SUBMIT_MILESTONE")&&(m.status=="PENDING"||m.status=="AVAILABLE"||m.status=="REJECTED"); }
        public static string Status(TestingMilestone m)
        { return m.Completed ? "Completed" : (m.status=="PENDING"||m.status=="AVAILABLE") ? "Available" : (m.status=="SUBMITTED"||m.status=="PENDING_REVIEW") ? "Pending review" : m.status=="LOCKED" ? "Locked" : m.status=="REJECTED"?"Rejected":m.status; }
        public static string FeedbackHelp(string language)
        { return language=="en"?"After completing the tasks, fill in the short feedback form.":"После выполнения заданий заполните короткую форму обратной связи."; }
        public static string MissingForm(string language)
        { return language=="en"?"The feedback form is being prepared. Its link will be added later.":"Форма обратной связи готовится. Ссылка появится следующим шагом."; }
        public static string ConfirmHelp(string language)
        { return language=="en"?"Make sure you have completed the tasks and submitted the feedback form.":"Убедитесь, что выполнили задания и отправили форму обратной связи. Этап будет передан команде Lynx на проверку."; }
    }
}
