/*
 * Generic class holding no state, with only an empty parameterless constructor.
 */
namespace Passwords.Models
{
    class IObservableCollection<T>
    {
        public IObservableCollection()
        { 
        
        }
    }
}
