/*
 * Flag enums combine bit values. UpdatedContent is 6, so it includes the ModifyExistingContent
 * bit. ImplicitUseKindFlags.Default is 7, ImplicitUseTargetFlags.Default equals Itself (1), and
 * WithMembers is 3. AssertionConditionType is a plain, non-flag enum.
 */
using System;

namespace Zallatra.Visio.Annotations
{
    public enum AssertionConditionType
    {
        IS_TRUE,
        IS_FALSE,
        IS_NULL,
        IS_NOT_NULL
    }

    [Flags]
    public enum CollectionAccessType
    {
        None = 0,
        Read = 1,
        ModifyExistingContent = 2,
        UpdatedContent = ModifyExistingContent | 4,
    }

    [Flags]
    public enum ImplicitUseKindFlags
    {
        Default = Access | Assign | InstantiatedWithFixedConstructorSignature,
        Access = 1 ,
        Assign = 2,
        InstantiatedWithFixedConstructorSignature = 4,
        InstantiatedNoFixedConstructorSignature = 8,
    }

    [Flags]
    public enum ImplicitUseTargetFlags
    {
        Default = Itself ,
        Itself = 1,
        Members = 2,
        WithMembers = Itself | Members
    }
}
