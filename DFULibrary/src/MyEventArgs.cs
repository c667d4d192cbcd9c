/*
 * Carries one value of type T to event handlers, defaulting to default(T).
 */
namespace DFULibrary
{
    public class MyEventArgs<T>
    {
        public T _Obj { get; set; }

        public MyEventArgs(T Obj = default(T))
        {
            _Obj = Obj;
        }
    }
}
