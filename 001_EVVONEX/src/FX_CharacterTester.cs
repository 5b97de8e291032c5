/*
 * Plays preview animations on a tester character and a tester enemy, using the Animators found
 * under the two assigned objects. Awake caches both Animators and marks the enemy ready, so it
 * must run before any public method. Each public method plays a state at once, then sets later
 * states with LeanTween delayed calls.
 */
using UnityEngine;
using System.Collections.Generic;

public class FX_CharacterTester : MonoBehaviour 
{
    public GameObject characterTester;
    public GameObject enemyTester;
    public float airTime;
    public float groundTime;

    public bool knockbackDeath;

    private Animator charAnim;
    private Animator enemyAnim;
    private List<string> attackStates;

    void Awake()
    {
        charAnim = characterTester.GetComponentInChildren<Animator>();
        enemyAnim = enemyTester.GetComponentInChildren<Animator>();
        enemyAnim.SetBool("Ready", true);
    }

    public void Knockback()
    {
        enemyAnim.Play("Knockback_Start", 0);
        // Both delays count from this call, not from each other, so groundTime must exceed airTime
        // for the landing to come before the end state.
        LeanTween.delayedCall(airTime, f => 
        {
            enemyAnim.SetTrigger("Knockback_Land");
        });
        LeanTween.delayedCall(groundTime, f =>
        {
            // knockbackDeath decides whether the enemy gets up again or stays dead.
            if(!knockbackDeath)
                enemyAnim.SetTrigger("Knockback_End");
            else
                enemyAnim.SetBool("Dead", true);
        });
    }

    public void CyclopsFootstomp()
    {
        charAnim.Play("Cyclops_FootStomp", 0);
        // The nested delays count from this callback. The enemy is hit 0.75 s after the stomp,
        // lands at 0.80 s and gets up at 1.75 s.
        LeanTween.delayedCall(.75f, f =>
        {
            enemyAnim.Play("Knockback_Start", 0);
            LeanTween.delayedCall(.05f, g =>
            {
                enemyAnim.SetTrigger("Knockback_Land");
            });
            LeanTween.delayedCall(1, h => 
            {
                enemyAnim.SetTrigger("Knockback_End");
            });
        });
    }

    public void HerculesSpecial()
    {
        charAnim.Play("Hercules_AttackSpecial", 0);
    }
}
