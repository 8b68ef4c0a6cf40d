"""Renders the stamped PDF from the agent's render-input.json."""
import pdfdoc

pdfdoc.main("stamped")
