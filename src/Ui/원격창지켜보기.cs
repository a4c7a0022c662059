namespace SupportConsole.Ui
{
    /// <summary>
    /// 지켜보는 원격 창이 사라졌나를 1초마다 본 값으로 판단한다.
    /// 한 번 안 보인 것으로는 닫혔다고 하지 않고, 이어서 두 번 안 보이면 닫혔다고 본다.
    /// </summary>
    public class 원격창지켜보기
    {
        private const int 사라졌다고볼수 = 2;
        private int _안보인수;

        /// <summary>이번에 본 값을 넣는다. 창이 사라졌다고 볼 때 true</summary>
        public bool 한번보기(bool 살아있나)
        {
            _안보인수 = 살아있나 ? 0 : _안보인수 + 1;
            return _안보인수 >= 사라졌다고볼수;
        }
    }
}
