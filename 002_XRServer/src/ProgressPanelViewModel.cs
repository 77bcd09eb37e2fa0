/*
 * Drives a progress panel with a bar and a text message. ShowProgress resets the bar and makes the
 * panel visible. While progress stays at 0, Update waits half a second and then sweeps an
 * indicator back and forth across the bar. Once SetProgress stores a value above 0, the bar eases
 * toward it and SlideDown can move the panel. A value of 1 or more hides the panel and puts it
 * back at the position recorded in Start.
 */
using UnityEngine;
using UnityEngine.UI;

public class ProgressPanelViewModel : MonoBehaviour
{
    public Transform progressPanel;
    public Image progressBar;
    public Text progressMessage;
    public RectTransform indeterminateIndicator;

    private float _progress;

    private bool _isIndeterminate;
    private float _indeterminateTime = 0f;
    private float _maxX;

    private float _value;
    private bool _isMoving;
    private Vector3 _start;
    private Vector3 _target;
    private float _startTime;
    private float _speed;

    private float _velocity;

    public void ShowProgress(string message)
    {
        progressMessage.text = message;
        progressBar.fillAmount = 0;
        _progress = 0;
        indeterminateIndicator.gameObject.SetActive(false);
        _isIndeterminate = false;
        // The indicator starts half a second after ShowProgress, so it stays hidden if a nonzero
        // progress arrives within that time.
        _indeterminateTime = Time.time + 0.5f;
        gameObject.SetActive(true);
    }

    public void SetProgress(float value)
    {
        // Values of 1 or more are not stored, so _progress never reaches 1 through this method.
        if (value >= 1)
        {
            gameObject.SetActive(false);
            progressPanel.localPosition = _start;
        }
        else
            _progress = value;
    }

    public void Reset()
    {
        _isMoving = false;
        progressPanel.localPosition = _start;
    }

    public void SlideDown()
    {
        _isMoving = true;
        _value = 0;
        _target = _start;
        _target.y = -290;
        _startTime = Time.time;
        // _value runs from 0 to 1 over 1/_speed seconds. Progress 0.3 gives a speed of 0.6, about
        // 1.7 seconds; progress 0.05 hits the 0.25 floor, 4 seconds.
        _speed = Mathf.Max(_progress * 2, 0.25f);
    }

    private void Start()
    {
        _start = progressPanel.localPosition;
    }

    private void Update()
    {
        // The slide only advances in the else branch, so while progress is 0 a SlideDown call has
        // no visible effect.
        if (_progress == 0)
        {
            _value = Time.time - _indeterminateTime;
            if (_value >= 0)
            {
                if (!_isIndeterminate)
                {
                    _isIndeterminate = true;
                    indeterminateIndicator.gameObject.SetActive(true);
                    // _maxX is the free travel left for the indicator inside the bar; it is
                    // measured once each time the indicator turns on.
                    _maxX = progressBar.rectTransform.rect.width - indeterminateIndicator.rect.width;
                }
                // The indicator moves at _maxX/2 per second, so it crosses the track in 2 seconds
                // and then comes back.
                indeterminateIndicator.anchoredPosition = new Vector2(Mathf.PingPong(_value * _maxX / 2, _maxX), 0);
            }
        }
        else
        {
            progressBar.fillAmount = Mathf.SmoothDamp(progressBar.fillAmount, _progress, ref _velocity, 0.2f);
            if (_isIndeterminate)
            {
                indeterminateIndicator.gameObject.SetActive(false);
                _isIndeterminate = false;
            }
            if (_isMoving)
            {
                _value = (Time.time - _startTime) * _speed;
                if (_value >= 1)
                {
                    _value = 1f;
                    _isMoving = false;
                }
                progressPanel.localPosition = Vector3.Slerp(_start, _target, _value);
            }
        }
    }
}
