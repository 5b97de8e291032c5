/*
 * A MessageBox subtype that adds nothing; all behavior is inherited.
 */
using UnityEngine;

public class MessageBoxNoTMP : MessageBox
{
    
}
