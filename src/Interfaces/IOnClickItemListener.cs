namespace DominaCloud
{
    ///*************************************************
    /// Classe interfaccia per la gestione del click item
    ///*************************************************
    public interface iOnClickItemListener
    {
        /// <summary>
        /// Both click kinds identify the item by the same integer tag.
        /// </summary>
        void OnClickItem(int tag);
        void OnLongClickItem(int tag);
    }
}
