using ShisenDLL;

namespace ShisenCS
{
    /// <summary>
    /// Singly linked list of Move objects that chains through each item's own Next field, so one
    /// Move can sit in only one list at a time.
    /// </summary>
    class BList
    {
        bool AutoDelete;
        Move FirstPtr;
        Move CurPtr;
        int Count;

        public BList(){
            AutoDelete = false;
            Count = 0;
            FirstPtr = null;
        }
        public void setAutoDelete(bool set) {
            AutoDelete = set;
        }
        // The removeFirst() function needs to be here (i.e., BList) 
        // so that the types are consistent in the next while we DEpend on FirstPtr
        // Why does this cause a type consistency problem?  Because otherwise the compiler doesn't know 
        // what it is expected to point to, and the pointer is what segreggates the consistency
        // we could have cast - simpler to put the func. here?  Yes - it wouldn't be called in any other instance
        // remove from the front
        public bool removeFirst(){
            if(FirstPtr == null) return false;

            // Count is the only guard here; if it is already zero the head is left unchanged and
            // false is returned.
            CurPtr = FirstPtr.Next;
            if(AutoDelete){
                if(Count >0 ) Count--;
                else return false;
            }else{
                if(Count >0 ) Count--;
                else return false;
            }
            FirstPtr = CurPtr;
            return true;
        }

        // Dependant on Count
        public int count(){
            return Count;
        }

        // Dependant on Move member.
        public void append(Move item)
        {
            if (item == null) return;

            if (FirstPtr == null)
            {
                FirstPtr = item;
                item.Next = null;
                Count = 1;
                CurPtr = FirstPtr;
                return;
            }

            // Appending walks from the head, so each append costs time proportional to the list
            // length.
            Move p = FirstPtr;
            while (p.Next != null)
                p = p.Next;
            p.Next = item;
            item.Next = null;
            Count++;
            CurPtr = p;
        }

        // Dependant on Move member.
        public Move take(int index)
        {
            int lp;
            Move ptrMove = FirstPtr;
            Move prevMove = FirstPtr;

            // Valid indexes run from 0 to Count-1; anything else returns null and leaves the list
            // unchanged.
            if (index < 0 || index > Count-1)
                return null;
            if (index == 0)
            {
                // Removing the head leaves CurPtr unchanged, so it can still point at the taken
                // Move.
                Count--;
                if (Count > 0)
                {
                    FirstPtr = ptrMove.Next;
                }
                else
                {
                    FirstPtr = null;
                }
                return ptrMove;
            }

            for (lp = 0; lp < index; lp++)
            {
                prevMove = ptrMove;
                ptrMove = ptrMove.Next;
            }
            // Unlinks the taken Move, but its own Next still points into the list.
            prevMove.Next = ptrMove.Next;
            if (prevMove.Next != null) CurPtr = prevMove.Next;
            else CurPtr = prevMove;

            Count--;
            return ptrMove;
        }

        public bool insert(int index, Move item){
            int lp;
            Move ptrMove = FirstPtr;
            Move prevMove = FirstPtr;

            if (item == null) return false;
            // Index equal to Count is allowed and appends at the tail.
            if (index < 0 || index > Count ) return false;
            if( index == Count){
                append(item);
                CurPtr = item;
                return true;
            }

            if (index == 0)
            {
                FirstPtr = item;
                Count++;
                if(prevMove == null){
                    item.Next = null;
                }else{
                    item.Next = prevMove;
                }
                CurPtr = item;
                return true;

            }

            // After this loop prevMove is node index-1 and ptrMove is node index, e.g. index 2
            // puts the item between the second and third Move.
            for (lp = 0; lp < index; lp++)
            {
                prevMove = ptrMove;
                ptrMove = ptrMove.Next;
            }
            prevMove.Next = item;
            item.Next = ptrMove;
            CurPtr = item;
            Count++;
            return true;
        }
    };
}
