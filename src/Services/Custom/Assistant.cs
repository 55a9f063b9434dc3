/*
 * One assistant answer: a text plus lists of quick actions and suggested tweaks. The Action,
 * Special and Suggest methods each add to the reply and return it, so calls can be chained while
 * it is built. Suggest skips tweaks whose Id is already present, ignoring case, and stops adding
 * once the list reaches the cap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DallaTo.Core;

namespace DallaTo.Services.Custom
{
    /// <summary>
    /// Una respuesta del asistente: texto + (opcionalmente) acciones rapidas que el usuario puede
    /// ejecutar al instante (ir a una pagina, aplicar optimizaciones, ejecutar el asistente).
    /// </summary>
    public class AssistantReply
    {
        public string Text { get; set; }
        public List<AssistantAction> Actions { get; set; } = new List<AssistantAction>();
        public List<TweakDef> Tweaks { get; set; } = new List<TweakDef>();

        /// <summary>
        /// Adds an action with Kind "navigate" that targets pageKey.
        /// </summary>
        public AssistantReply Action(string label, string icon, string pageKey)
        {
            Actions.Add(new AssistantAction { Label = label, Icon = icon, PageKey = pageKey, Kind = "navigate" });
            return this;
        }

        /// <summary>
        /// Adds an action of the given kind with no PageKey.
        /// </summary>
        public AssistantReply Special(string label, string icon, string kind)
        {
            Actions.Add(new AssistantAction { Label = label, Icon = icon, Kind = kind });
            return this;
        }

        public AssistantReply Suggest(IEnumerable<TweakDef> tweaks, int max = 4)
        {
            if (tweaks == null) return this;
            foreach (TweakDef tw in tweaks)
            {
                if (tw == null) continue;
                // Ids compare ignoring case, so "Foo" and "foo" count once; two null Ids also
                // count as equal.
                if (Tweaks.Any(t => string.Equals(t.Id, tw.Id, StringComparison.OrdinalIgnoreCase))) continue;
                Tweaks.Add(tw);
                // The cap counts the whole list, including tweaks added by earlier calls, and is
                // checked after each add.
                if (Tweaks.Count >= max) break;
            }
            return this;
        }
    }

    /// <summary>
    /// Kind "navigate" uses PageKey; actions from Special leave it null.
    /// </summary>
    public class AssistantAction
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string PageKey { get; set; }
        public string Kind { get; set; }
    }
}
