/*
 * Pairs an SSI_Item with Name, which ToString returns as the list-box display text.
 */
namespace Agent.Plugins.Icq
{
    public class ListBoxListItem 
    {
        public override string ToString()
        {
            return Name;
        }
        public SSI_Item item;
        public string Name = string.Empty;
    }
}
