<script type="text/javascript">
(function() {
var tw = document.createElement('script'); tw.type = 'text/javascript'; tw.async = true;
tw.src = 'https://tracker.twenga.com/st/tracker.js';
var s = document.getElementsByTagName('script')[0]; s.parentNode.insertBefore(tw, s);
})();
</script>
%TEMPLATE_DYNAMIC_CODE%
