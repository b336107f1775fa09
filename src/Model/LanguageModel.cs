/*
 * A language known by its ISO code, the name of its folder.
 */
namespace Step.Model
{
    public class LanguageModel
    {
        public string IsoId { get; set; }
    }
}
