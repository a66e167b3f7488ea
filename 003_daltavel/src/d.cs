namespace daltavel
{
    /// <summary>
    /// A key and the message that goes with it.
    /// </summary>
    public class d<K, V>
    {
        public K key;
        public V msg;

        public d(K key, V msg)
        {
            this.key = key;
            this.msg = msg;
        }
    }
}
