// Stand-in for TextMeshPro's TMPro.TMP_TextUtilities, TMP_TextInfo and TMP_LinkInfo: links read from the text's
// <link="id"> tags; a point finds a link by TMP_Text's plain size estimate (half the font size a character, 1.2 times
// the font size a line, from the rect's top left).
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace TMPro
{
    public struct TMP_LinkInfo
    {
        public string linkId;
        public int linkTextfirstCharacterIndex;
        public int linkTextLength;

        public string GetLinkID() => linkId;
    }

    public class TMP_TextInfo
    {
        public TMP_LinkInfo[] linkInfo;
        internal string plainText;
    }

    public abstract partial class TMP_Text
    {
        static readonly Regex LinkTags = new Regex("<link=\"?([^\">]*)\"?>|</link>|<[^>]*>");

        /// <summary>
        /// In this stub, textInfo is parsed anew from the text on each read and holds only link
        /// data; TextMeshPro fills textInfo when it generates the text's mesh.
        /// </summary>
        public TMP_TextInfo textInfo
        {
            get
            {
                var links = new List<TMP_LinkInfo>();
                var plain = new System.Text.StringBuilder();
                var source = text ?? "";
                var open = -1;
                var at = 0;
                foreach (Match tag in LinkTags.Matches(source))
                {
                    plain.Append(source, at, tag.Index - at);
                    at = tag.Index + tag.Length;
                    if (tag.Value.StartsWith("<link"))
                    {
                        links.Add(new TMP_LinkInfo { linkId = tag.Groups[1].Value, linkTextfirstCharacterIndex = plain.Length });
                        open = links.Count - 1;
                    }
                    else if (tag.Value == "</link>" && open >= 0)
                    {
                        var link = links[open];
                        link.linkTextLength = plain.Length - link.linkTextfirstCharacterIndex;
                        links[open] = link;
                        open = -1;
                    }
                }
                plain.Append(source, at, source.Length - at);
                return new TMP_TextInfo { linkInfo = links.ToArray(), plainText = plain.ToString() };
            }
        }
    }

    public static class TMP_TextUtilities
    {
        public static int FindIntersectingLink(TMP_Text text, Vector3 position, Camera camera)
        {
            var rectTransform = text.transform as RectTransform;
            if (rectTransform == null)
                return -1;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, position, camera, out var local);
            var rect = rectTransform.rect;
            if (!rect.Contains(local))
                return -1;
            var info = text.textInfo;
            var line = (int)((rect.yMax - local.y) / (text.fontSize * 1.2f));
            var column = (int)((local.x - rect.xMin) / (text.fontSize * 0.5f));
            var lines = info.plainText.Split('\n');
            if (line >= lines.Length || column >= lines[line].Length)
                return -1;
            var index = column;
            for (var i = 0; i < line; i++)
                index += lines[i].Length + 1;
            for (var i = 0; i < info.linkInfo.Length; i++)
            {
                var link = info.linkInfo[i];
                if (index >= link.linkTextfirstCharacterIndex && index < link.linkTextfirstCharacterIndex + link.linkTextLength)
                    return i;
            }
            return -1;
        }
    }
}
