using UnityEngine;

public class Bot
{
    /// <summary>
    /// One slot per world cell (WorldSize squared), e.g. WorldSize 10 gives 100 waypoints.
    /// </summary>
    public Point[] Waypoints = new Point[Settings.WorldSize * Settings.WorldSize];
    public int StepsBuilt = 0;  // количество шагов построено - нужно для оценки длины маршрута бота к точке
    public int StepsUsed = 0;   // сколько ходов использовал для построения - сколько усилий заняло
    public int StealRange = 0;  // дальность кражи

    public int AttackRange = 0;  // дальность атаки

    public bool IsAttacking = false;    // атакующий - настроен на атаку
    public bool IsStealing = false;     // подключил алгоритм кражи

    public bool IsRunningAway = false; // убегает

    public bool IsThief = false; // вор
    public bool IsAttacker = false; // атакующий

}
