/*
 * Orders contact and attendee detail objects alphabetically by name for list sorting, each as an
 * IComparer. Null items sort ahead of any non-null item. Two equal names compare as 0.
 */
using System.Collections.Generic;

namespace ZennoRa;

public class ContactCompare : IComparer<ContactDetail>
{
    int sortOrderType;
    bool latestFirst = false;

    public ContactCompare(int sortOrder)
    {
        sortOrderType = sortOrder;
    }

    public int Compare(ContactDetail contact1, ContactDetail contact2)
    {
        // Sort order 0 or any value above 2 makes every pair compare equal. This check runs before
        // the null checks, so the comparer then sets no order at all.
        if (sortOrderType == 0 || sortOrderType > 2)
            return 0;

        if (contact1 == null)
        {
            if (contact2 == null)
                return 0;

            return -1;
        }

        if (contact2 == null)
            return 1;

        int returnValue;
        // Both branches read DisplayName, so sort orders 1 and 2 give the same ordering, e.g.
        // "Anna" before "Bob".
        string sortOrder1 = sortOrderType == 1 ? contact1.DisplayName : contact1.DisplayName;
        string sortOrder2 = sortOrderType == 1 ? contact2.DisplayName : contact2.DisplayName;

        // String.CompareTo is culture-sensitive. A null DisplayName on contact1 throws, while a
        // null on contact2 makes contact1 compare greater.
        if (latestFirst)
        {
            returnValue = sortOrder2.CompareTo(sortOrder1);
        }
        else
        {
            returnValue = sortOrder1.CompareTo(sortOrder2);
        }

        return returnValue;
    }
}

public class AttendeeCompare : IComparer<AttendeeDetail>
{
    readonly bool latestFirst = false;

    /// <summary>
    /// Uses the same null rules as ContactCompare but has no sort-order switch. The readonly
    /// latestFirst stays false, so Name is always compared in ascending order.
    /// </summary>
    public int Compare(AttendeeDetail contact1, AttendeeDetail contact2)
    {
        if (contact1 == null)
        {
            if (contact2 == null)
                return 0;

            return -1;
        }

        if (contact2 == null)
            return 1;

        int returnValue;

        if (latestFirst)
        {
            returnValue = contact2.Name.CompareTo(contact1.Name);
        }
        else
        {
            returnValue = contact1.Name.CompareTo(contact2.Name);
        }

        return returnValue;
    }
}
