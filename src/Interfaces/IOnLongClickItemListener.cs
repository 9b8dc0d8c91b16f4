namespace DominaCloud
{
    ///*************************************************
    /// Classe interfaccia per la gestione del long click item
    ///*************************************************
    public interface iOnLongClickItemListener
    {
        /// <summary>
        /// Same signature as iOnClickItemListener's long-click method, so one class can satisfy
        /// both interfaces.
        /// </summary>
        void OnLongClickItem(int tag);
    }
}
