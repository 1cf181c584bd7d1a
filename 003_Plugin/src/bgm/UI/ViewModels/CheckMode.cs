/*
 * Holds one selectable option: a numeric setting value paired with the text shown for it.
 */
using System.Reflection;
using bgm.Abstract;

namespace bgm.UI.ViewModels
{
    [Obfuscation(Exclude = true)]
    public class CheckMode : ICheckMode
    {
        public int Value { get; set; }
        public string Content { get; set; }
    }
}
